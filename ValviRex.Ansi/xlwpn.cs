using System.Collections.Generic;
using System.IO;
using System.Reflection;

internal sealed class xlwpn
{
    public static string tqusk(int id)
    {
        return StringTable.Instance.Get(id);
    }

    public static string tqusl(int key)
    {
        char[] chars = "".ToCharArray();
        int index = chars.Length;
        while (--index >= 0)
        {
            chars[index] = (char)(chars[index] ^ 116 ^ key);
        }

        return new string(chars);
    }


    private delegate string NameDecoder(int key);

    private sealed class StringTable
    {
        static StringTable()
        {
            decodeName = tqusl;
            Instance = new StringTable();
        }

        private StringTable()
        {
            MemoryStream stream = xlwpy.tquvn(typeof(StringTable).GetTypeInfo().Assembly
                .GetManifestResourceStream(decodeName(0)));
            strings = new Dictionary<int, string>();
            long length = stream.Length;
            BinaryReader reader = new BinaryReader(stream);

            while (stream.Position < length)
            {
                strings.Add(((int)stream.Position + 22) ^ 18152, reader.ReadString());
            }
        }


        private readonly Dictionary<int, string> strings;
        private static readonly NameDecoder decodeName;
        public static readonly StringTable Instance;

        public string Get(int id)
        {
            return strings[id];
        }
    }
}
