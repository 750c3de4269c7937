/*
 * Generic result envelope for an API call: a success flag, an error code, a typed payload and a
 * reiteration flag.
 */
namespace Assets.Scenes.SyleRo
{
    public class ApiResponse<T>
    {
        public bool Success { get; set; }
        public long ErrorCode { get; set; }
        public T Data { get; set; }
        public bool IsReiteration { get; set; }
    }
}
