/*
 * Carries the outcome of an SFTP client operation: a success flag, an error message on failure
 * and, in the generic form, a value on success. Instances come from the static Ok and Error
 * factories, as the setters are not public.
 */
namespace PriraTor.Connectors.Sftp.Library
{
    public class SftpClientResult
    {
        public bool Success { get; protected set; }

        public string ErrorMessage { get; protected set; }

        public static SftpClientResult Ok()
        {
            return new SftpClientResult { Success = true };
        }

        public static SftpClientResult Error(string error_message)
        {
            return new SftpClientResult { Success = false, ErrorMessage = error_message };
        }
    }

    public class SftpClientResult<T> : SftpClientResult
    {
        public T Value { get; private set; }

        public static SftpClientResult<T> Ok(T value)
        {
            return new SftpClientResult<T> { Success = true, Value = value };
        }

        public static new SftpClientResult<T> Error(string error_message)
        {
            return new SftpClientResult<T> { Success = false, ErrorMessage = error_message };
        }
    }
}
