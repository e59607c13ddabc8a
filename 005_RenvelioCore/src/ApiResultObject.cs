namespace Renvelio.Core
{
    /// <summary>
    /// The shape in which a service answers: the data, whether the call succeeded, and its messages.
    /// </summary>
    public class ApiResultObject<T>
    {
        public T Data { get; set; }
        public bool Success { get; set; }
        public CommonParam Param { get; set; }
    }
}
