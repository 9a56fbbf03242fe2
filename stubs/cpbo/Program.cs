// Stand-in for cpbo.exe, the PBO tool that users keep beside UnbuildArmA.exe on Windows.
// Only what unBuildArmA uses: "cpbo.exe -y -e <file>.pbo" unpacks the uncompressed entries
// of the PBO into the folder <file> and writes the PBO's prefix to <file>\$PBOPREFIX$.
using System;
using System.Collections.Generic;
using System.IO;

namespace cpbo
{
    class Program
    {
        static int Main(string[] args)
        {
            string pbo = args[args.Length - 1];
            string outDir = pbo.Substring(0, pbo.Length - 4);
            string prefix = "";
            List<string> names = new List<string>();
            List<int> sizes = new List<int>();

            using (BinaryReader reader = new BinaryReader(File.OpenRead(pbo)))
            {
                // The header: one entry after another, up to an entry with an empty name
                while (true)
                {
                    string name = readString(reader);
                    int method = reader.ReadInt32();
                    reader.ReadBytes(12); // original size, reserved, time stamp
                    int size = reader.ReadInt32();

                    if (method == 0x56657273)
                    {
                        // Header extension: key/value pairs up to an empty key
                        string key = readString(reader);
                        while (key != "")
                        {
                            string value = readString(reader);
                            if (key == "prefix")
                            {
                                prefix = value;
                            }
                            key = readString(reader);
                        }
                    }
                    else if (name == "")
                    {
                        break;
                    }
                    else if (method != 0)
                    {
                        Console.WriteLine("cpbo: " + name + " is packed, only uncompressed entries can be unpacked");
                        return 1;
                    }
                    else
                    {
                        names.Add(name);
                        sizes.Add(size);
                    }
                }

                // The data of the entries follows in their order
                for (int i = 0; i < names.Count; i++)
                {
                    string file = outDir + Path.DirectorySeparatorChar + names[i].Replace('\\', Path.DirectorySeparatorChar);
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    File.WriteAllBytes(file, reader.ReadBytes(sizes[i]));
                }
            }

            Directory.CreateDirectory(outDir);
            File.WriteAllLines(outDir + Path.DirectorySeparatorChar + "$PBOPREFIX$", new string[] { prefix });
            return 0;
        }

        static string readString(BinaryReader reader)
        {
            string text = "";
            for (byte b = reader.ReadByte(); b != 0; b = reader.ReadByte())
            {
                text += (char)b;
            }
            return text;
        }
    }
}
