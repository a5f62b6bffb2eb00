/*
 * Once, on first use, parses the trimmed value of the #config element as JSON into Data. If the
 * element is absent, Data stays an empty ConfigData; a parse failure is reported through
 * Inform.Error.
 */
using System.Serialization;
using jQueryApi;
using System.Html;
using ZendeNex;

namespace DrateVan
{
    [IgnoreNamespace]
    public static class ConfigCommon
    {

        [PreserveName, PreserveCase]
        public static ConfigData Data = new ConfigData();
        static readonly jQueryObject cfg;
        static ConfigCommon()
        {
            try
            {
                cfg = jQuery.Select("#config");
                if (cfg.Length > 0) Data = (ConfigData)Json.Parse(cfg.GetValue().Trim());
            }
            catch { Inform.Error("not able to load page config data"); }
        }
    }


    public sealed class ConfigData
    {
        public string partitionKey;
    }

}
