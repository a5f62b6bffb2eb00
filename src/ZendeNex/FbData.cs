/*
 * Typed shapes for objects the Facebook JavaScript SDK and Graph API hand back, so FbApi can use
 * them with field access. FbSdk is reached by casting the page's FB object, so its empty bodies
 * only supply signatures and the SDK's own functions run. FbAuthResponse also carries expiresAt
 * and connected, which FbApi computes and caches in local storage.
 */
using System;
using System.Collections.Generic;
using System.Html;
using System.Runtime.CompilerServices;
using jQueryApi;

namespace ZendeNex
{
    // -------------------------------------------------------------------------------------------
    // More specific facebook types to facilitate typed result handling
    // -------------------------------------------------------------------------------------------

    public abstract class FbSdk 
    {
        /// <summary>
        /// Keeps the member named exactly Event, matching the SDK's property, for FbApi's subscribe
        /// call.
        /// </summary>
        [PreserveName, PreserveCase]
        public FbEvent Event;
        [AlternateSignature]
        public extern void getLoginStatus(Action<FbResponse> fn);
        /// <summary>
        /// FbApi passes SharingApi as refresh when it first polls the login status.
        /// </summary>
        public void getLoginStatus(Action<FbResponse> fn, bool refresh) {}
        [AlternateSignature]
        public extern void login(Action<FbResponse> fn);
        /// <summary>
        /// scope is a dictionary with a single "scope" entry holding the permission string
        /// FbApi.Login receives.
        /// </summary>
        public void login(Action<FbResponse> fn, Dictionary scope) {}
        public FbAuthResponse getAuthResponse() { return null; }
        public string getUserID() { return null; }
        public void api(string request, Action<FbDataResult> fn) {}
    }

    public abstract class FbResponse 
    {
        public string status;
        public string post_id;
        public FbAuthResponse authResponse;
    }

    // Facebook user "login" only
    public abstract class FbAuthResponse 
    {
        public string userID;
        /// <summary>
        /// Milliseconds since the epoch, computed as expiresIn seconds × 1000 plus now, so 3600
        /// gives now + 3,600,000; FbApi reuses a cached response only while at least 60,000 ms
        /// remain.
        /// </summary>
        public double expiresAt;
        public double expiresIn;
        public string signedRequest;
        public string accessToken;
        public bool connected;
    }

    public abstract class FbScope
    {
        /// <summary>
        /// Filled from the first element of /me/permissions by FbApi.GetScope.
        /// </summary>
        public bool installed;
        public bool create_note;
        public bool photo_upload;
        public bool publish_actions;
        public bool publish_stream;
        public bool share_item;
        public bool status_update;
        public bool user_groups;
        public bool video_upload;
    }

    public abstract class FbEvent
    {
        public void subscribe(string name, Action<FbResponse> fn) {}
    }


    // -------------------------------------------------------------------------------------------
    //  Generic fb data result, various content depending on query
    //
    public abstract class FbDataResult 
    {
        /// <summary>
        /// When set, FbApi.GetDataAw still stores the result but fails with RecordNotExists.
        /// </summary>
        public FbErrorResult error;
        public List<object> data;
        public int version;
        public string id;
        public string email;
        public string name;
        public string first_name;
        public string last_name;
        public string link;
        public string gender;
        public string locale;
        public string icon;
        public string description;
        public FbDataResult owner;
        public FbDataResult venue;
        public string custom;
        public string street;
        public string privacy;
        public string mobile_phone;
        public string username;
        public string home_phone;
        public string updated_time;
    }
    
    // -------------------------------------------------------------------------------------------
    //  FbErrorResult, used for FbDataResult.error
    //
    //  Error inside the 'error' subobject of fbresult ajax data property
    //

    public abstract class FbErrorResult 
    {
        public string message;
        public string type;
        public int code;
    }
}
