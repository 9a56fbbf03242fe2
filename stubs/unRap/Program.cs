// Stand-in for unRap.exe, the config tool that users keep beside UnbuildArmA.exe on Windows.
// Only what unBuildArmA uses: "unRap.exe <file> -nc" turns a rapified file whose extension is
// listed in rapTypes.txt (beside unRap.exe) into text, written to <name without extension>.cpp
// in the file's folder. Any other file is left alone and nothing is written.
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace unRap
{
    class Program
    {
        static int Main(string[] args)
        {
            string file = args[0];
            string[] rapTypes = File.ReadAllLines(AppDomain.CurrentDomain.BaseDirectory + "rapTypes.txt");
            string fileType = Path.GetExtension(file).TrimStart('.').ToLower();
            if (Array.IndexOf(rapTypes, fileType) < 0)
            {
                return 0;
            }

            using (BinaryReader reader = new BinaryReader(File.OpenRead(file)))
            {
                byte[] signature = reader.ReadBytes(4);
                if (signature.Length < 4 || signature[0] != 0 || signature[1] != 'r' || signature[2] != 'a' || signature[3] != 'P')
                {
                    return 0;
                }

                // 16-byte header, then the root class body
                reader.BaseStream.Position = 16;
                readString(reader);
                StringBuilder text = new StringBuilder();
                writeEntries(reader, text, "");
                File.WriteAllText(Path.GetDirectoryName(Path.GetFullPath(file)) + Path.DirectorySeparatorChar + Path.GetFileNameWithoutExtension(file) + ".cpp", text.ToString());
            }
            return 0;
        }

        static void writeEntries(BinaryReader reader, StringBuilder text, string indent)
        {
            int count = readCount(reader);
            for (int i = 0; i < count; i++)
            {
                byte type = reader.ReadByte();
                if (type == 0)
                {
                    string name = readString(reader);
                    int offset = reader.ReadInt32();
                    long back = reader.BaseStream.Position;
                    reader.BaseStream.Position = offset;
                    string parent = readString(reader);
                    text.AppendLine(indent + "class " + name + (parent == "" ? "" : " : " + parent));
                    text.AppendLine(indent + "{");
                    writeEntries(reader, text, indent + "\t");
                    text.AppendLine(indent + "};");
                    reader.BaseStream.Position = back;
                }
                else if (type == 1)
                {
                    byte subType = reader.ReadByte();
                    string name = readString(reader);
                    text.AppendLine(indent + name + " = " + readValue(reader, subType) + ";");
                }
                else if (type == 2)
                {
                    string name = readString(reader);
                    text.AppendLine(indent + name + "[] = " + readArray(reader) + ";");
                }
                else if (type == 3)
                {
                    text.AppendLine(indent + "class " + readString(reader) + ";");
                }
                else
                {
                    text.AppendLine(indent + "delete " + readString(reader) + ";");
                }
            }
        }

        static string readArray(BinaryReader reader)
        {
            int count = readCount(reader);
            string array = "{";
            for (int i = 0; i < count; i++)
            {
                if (i > 0)
                {
                    array += ", ";
                }
                byte type = reader.ReadByte();
                array += (type == 3 ? readArray(reader) : readValue(reader, type));
            }
            return array + "}";
        }

        static string readValue(BinaryReader reader, byte type)
        {
            if (type == 0)
            {
                return "\"" + readString(reader).Replace("\"", "\"\"") + "\"";
            }
            if (type == 1)
            {
                return reader.ReadSingle().ToString(CultureInfo.InvariantCulture);
            }
            return reader.ReadInt32().ToString();
        }

        // 7 bits a byte, low bits first; the high bit is set where another byte follows
        static int readCount(BinaryReader reader)
        {
            int count = 0;
            int shift = 0;
            byte b;
            do
            {
                b = reader.ReadByte();
                count += (b & 0x7f) << shift;
                shift += 7;
            } while ((b & 0x80) != 0);
            return count;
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
