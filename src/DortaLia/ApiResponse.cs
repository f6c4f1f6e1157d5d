/*
 * Carries a success flag, a message and a validity flag.
 */
namespace DortaLia
{
    internal class ApiResponse
    {
        public bool success { get; set; } = false;

        public string message { get; set; } = "";

        /// <summary>
        /// Starts true, while success starts false.
        /// </summary>
        public bool validity { get; set; } = true;
    }
}
