namespace SelbeRia.Collections
{
    public static class CmdLineCollector
    {
        /// <summary>
        /// The name of an invocation's parameters object.
        /// </summary>
        public const string PARAMS = "Params";
    }
}
