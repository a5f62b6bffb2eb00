/*
 * Signature for a function that takes an integer timer handle and returns an integer.
 */
namespace ZendeNex {
    public delegate int TimerClearDelegate(int timer);
}
