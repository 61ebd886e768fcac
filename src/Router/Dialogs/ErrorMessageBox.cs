namespace Router.Dialogs
{
    /// <summary>
    /// An error the code closes after a while; the user may close it first with OK.
    /// </summary>
    public class ErrorMessageBox : CustomMessageBox
    {
        public ErrorMessageBox(string text) : base(text)
        {
            Title = "Router - Error";
        }
    }
}
