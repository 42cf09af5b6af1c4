// Stand-in for the NinjaTrader 8 API (NinjaScript, Code and Core namespaces): the host program
// creates an add-on and moves it through its states; Output writes to the console.
using System;

namespace NinjaTrader.NinjaScript
{
    public enum State
    {
        SetDefaults,
        Active,
        Terminated
    }

    public enum PrintTo
    {
        OutputTab1
    }

    public abstract class AddOnBase
    {
        public string Name { get; set; }
        public State State { get; private set; }

        protected virtual void OnStateChange()
        {
        }

        // Host side: the platform sets a state and calls OnStateChange.
        public void SetState(State state)
        {
            State = state;
            OnStateChange();
        }
    }
}

namespace NinjaTrader.Code
{
    public static class Output
    {
        public static void Process(string message, NinjaTrader.NinjaScript.PrintTo printTo)
        {
            Console.WriteLine(message);
        }
    }
}

namespace NinjaTrader.Core
{
    public static class Globals
    {
        public static readonly DateTime MaxDate = new DateTime(2099, 12, 1);
    }
}
