/*
 * Immutable pair of an error code and its message, both set only by the constructor; the nested
 * enum gives the codes explicit values from 1 to 4.
 */
namespace synchronizer.Tfs4jira2.Models
{
    public class DeploymentTypeError
    {
        public ErrorCodes ErrorCode { get; }
        public string ErrorMessage { get; }

        public DeploymentTypeError(ErrorCodes code, string message)
        {
            ErrorCode = code;
            ErrorMessage = message;
        }

        public enum ErrorCodes
        {
            InvalidUri = 1,
            NotReachableUrl = 2,
            WrongServer = 3,
            UnexpectedError = 4
        }
    }
}
