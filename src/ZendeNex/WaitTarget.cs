/*
 * Groups an AwaitBoolDelegate with a millisecond target and an abort-on-failure flag.
 */
namespace ZendeNex
{
  public sealed class WaitTarget
  {
    public AwaitBoolDelegate Fn;
    public int TargetMs;
    public bool AbortOnFail;
  }
}
