using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Windows.Forms;

internal enum HighDpiMode
{
    SystemAware,
}

internal static class FrameworkCompatibility
{
    extension(Application)
    {
        public static bool SetHighDpiMode(HighDpiMode highDpiMode) => false;
    }

    extension(HttpRequestException exception)
    {
        public HttpStatusCode? StatusCode
        {
            get
            {
                Match match = Regex.Match(exception.Message, @"status code does not indicate success: (\d{3})");
                return match.Success ? (HttpStatusCode)int.Parse(match.Groups[1].Value) : null;
            }
        }
    }
}
