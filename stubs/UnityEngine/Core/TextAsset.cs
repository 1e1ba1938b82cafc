// Stand-in for UnityEngine.TextAsset: a named text/bytes holder (built blank by AssetBundle.LoadAsset).
using System.Text;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        byte[] data = new byte[0];

        public TextAsset()
        {
        }

        public TextAsset(string text)
        {
            data = Encoding.UTF8.GetBytes(text ?? "");
        }

        public string text => Encoding.UTF8.GetString(data);

        public byte[] bytes => data;

        public override string ToString() => text;
    }
}
