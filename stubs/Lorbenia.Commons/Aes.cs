// Stand-in for Lorbenia.Commons.Cryptography.Aes. It holds no key and decodes nothing: Decrypt
// returns its argument unchanged.
namespace Lorbenia.Commons.Cryptography
{
    public static class Aes
    {
        public static string Decrypt(string value)
        {
            return value;
        }
    }
}
