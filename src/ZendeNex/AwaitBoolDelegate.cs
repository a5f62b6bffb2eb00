/*
 * Signatures for callbacks that return a boolean, with or without one argument.
 */
using System.Runtime.CompilerServices;

namespace ZendeNex {
    public delegate bool AwaitBoolDelegate();
    public delegate bool AwaitBoolDelegateObject(object arg1);
}
