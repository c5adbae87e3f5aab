/*
 * Displays warning or error messages; the view model exception wrappers call both.
 */
namespace PelroTo.Vss.ConfigTool
{
    public interface IMessageService
    {
        void DisplayWarningMessage(string message);

        void DisplayErrorMessage(string message);
    }
}
