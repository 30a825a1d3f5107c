// Firmware stand-in for a reset of the board (FlashAndReset, a wake-up from hibernation): this
// process cannot reset, so the firmware throws this exception, which leaves the caller as a reset would.
namespace Firmware
{
    public class BoardResetException : global::System.Exception
    {
        internal BoardResetException(string cause)
            : base("The board reset: " + cause + ".")
        {
        }
    }
}
