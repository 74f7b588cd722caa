namespace VELLAREN.Core.Models
{
    /// <summary>
    /// Carries an exception a service met to the handlers of its event.
    /// </summary>
    public class ExceptionEventArgs : EventArgs
    {
        public Exception EventException { get; }

        public ExceptionEventArgs(Exception eventException)
        {
            EventException = eventException;
        }
    }
}
