using System.Runtime.CompilerServices;
using System.Runtime;

namespace ZendeNex {
    public delegate bool AwaitBoolDelegate();
    public delegate bool AwaitBoolDelegateObject(object arg1);
}
