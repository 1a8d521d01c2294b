/*
 * Gives the product version as a fixed string, 0.6.6.
 */
namespace TalvoRa
{
    public static class Product
    {
        public static string Version() => "0.6.6";
    }
}
