namespace SelbeRia
{
    /// <summary>
    /// The outcome of an APIClient call: on success the body is in Result and Raw, on failure Raw
    /// holds the error.
    /// </summary>
    public class ApiResult
    {
        public bool Success { get; set; }
        public string Result { get; set; }
        public string Raw { get; set; }
    }
}
