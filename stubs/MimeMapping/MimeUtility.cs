// Stand-in for the MimeMapping package, which is not served here:
// the lookup is handed on to the MimeTypesMap package.
namespace MimeMapping
{
    public static class MimeUtility
    {
        public static string GetMimeMapping(string file)
        {
            return HeyRed.Mime.MimeTypesMap.GetMimeType(file);
        }
    }
}
