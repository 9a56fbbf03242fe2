using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

namespace UnbuildArmA.Tests
{
    // Runs the real bin/UnbuildArmA.exe under mono in a working folder that holds copies of bin/'s files.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// A new temporary folder for each instance; every other path lives under it, so one
        /// recursive delete in Dispose removes everything.
        /// </summary>
        readonly string root = Directory.CreateTempSubdirectory("unbuildarma").FullName;
        readonly string arma, addons, output, work, registry;

        public ProgramTests()
        {
            arma = Path.Combine(root, "arma");
            addons = Path.Combine(arma, "Addons");
            // Nothing here creates output, so the ca folder the tests look for under it can only
            // come from the program.
            output = Path.Combine(root, "tools", "out");
            work = Path.Combine(root, "work");
            // registry is only the folder handed to mono; it stays empty unless a test writes keys
            // into it, and the program then asks for both folders instead.
            registry = Path.Combine(root, "registry");
            Directory.CreateDirectory(addons);
            Directory.CreateDirectory(work);
            // Walks up from the test binary's folder to the first one that holds UnbuildArmA.slnx;
            // if no parent has it, GetDirectoryName returns null at the top and Path.Combine
            // throws.
            string repo = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(repo, "UnbuildArmA.slnx")))
            {
                // The trailing separator is trimmed first because GetDirectoryName of "/x/y/"
                // gives "/x/y", so without the trim the first step would not go up.
                repo = Path.GetDirectoryName(repo.TrimEnd(Path.DirectorySeparatorChar));
            }
            // Only files directly in bin are copied. Because the program runs from work, files it
            // keeps beside itself, such as exceptions.txt, are in this copy.
            foreach (string file in Directory.GetFiles(Path.Combine(repo, "bin")))
            {
                File.Copy(file, Path.Combine(work, Path.GetFileName(file)));
            }
        }

        public void Dispose() => Directory.Delete(root, true);

        string run(string input)
        {
            var start = new ProcessStartInfo("mono", "UnbuildArmA.exe")
            {
                WorkingDirectory = work,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            // Points mono's registry emulation at the test's own folder, so registry reads see
            // only the keys a test writes.
            start.Environment["MONO_REGISTRY_PATH"] = registry;
            using var process = Process.Start(start);
            // All answers are written at once and input is closed before output is read; if the
            // program asks more than the input answers, its reads reach end of input instead of
            // waiting.
            process.StandardInput.Write(input);
            process.StandardInput.Close();
            string text = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            // A nonzero exit code fails the test, with the program's printed output as the
            // message.
            Assert.True(process.ExitCode == 0, text);
            return text;
        }

        /// <summary>
        /// Answers in the order the program asks: ArmA root, output folder, then y to keep them.
        /// </summary>
        string answers => arma + "\n" + output + "\ny\n";

        [Fact]
        public void FoldersComeFromTheRegistry()
        {
            // Mono stores each registry key as a folder with a values.xml file. This writes a MAIN
            // value under both keys, so the only answer left to type is the y that keeps the
            // settings.
            string studio = Path.Combine(registry, "LocalMachine", "software", "bohemia interactive studio");
            foreach (var (key, folder) in new[] { ("arma", arma), ("bi's tools drive", output) })
            {
                Directory.CreateDirectory(Path.Combine(studio, key));
                File.WriteAllText(Path.Combine(studio, key, "values.xml"), "<values><value name=\"MAIN\" type=\"string\">" + folder + "</value></values>");
            }

            string text = run("y\n");

            Assert.Contains("ArmA directory found at: " + arma, text);
            Assert.Contains("Tools directory found at: " + output, text);
            Assert.True(Directory.Exists(Path.Combine(output, "ca")));
        }

        [Fact]
        public void SettingsAreAskedForAgainUntilKept()
        {
            string first = Path.Combine(root, "first");

            // The first round answers n, so the program asks again and the second round keeps the
            // settings; the prompt therefore appears twice, and the folder from the first round is
            // never created.
            string text = run(arma + "\n" + first + "\nn\n" + answers);

            Assert.Equal(2, text.Split("Please enter your ArmA root directory").Length - 1);
            Assert.False(Directory.Exists(first));
            Assert.True(Directory.Exists(Path.Combine(output, "ca")));
            Assert.True(File.Exists(Path.Combine(work, "exceptions.txt")));
        }

        [Fact]
        public void AddonsAreUnpackedAndUnrapped()
        {
            writePbo("test", "ca\\test");

            run(answers);

            string addon = Path.Combine(output, "ca", "test");
            // Traced from writePbo: Base is declared external, Cfg inherits it, the inner quotes
            // come out doubled, the float is printed with invariant formatting, and {0.5} is the
            // nested array.
            string config = "class Base;\nclass Cfg : Base\n{\n\ttext = \"say \"\"hi\"\"\";\n\tscale = 1.5;\n\tcount = 3;\n\tlist[] = {\"a\", 2, {0.5}};\n};\ndelete Old;\n";
            Assert.Equal(config, File.ReadAllText(Path.Combine(addon, "config.cpp")));
            Assert.Equal(config, File.ReadAllText(Path.Combine(addon, "sub", "x.rvmat")));
            Assert.Equal("hint \"x\";", File.ReadAllText(Path.Combine(addon, "script.sqf")));
            Assert.Equal("class A{};", File.ReadAllText(Path.Combine(addon, "plain.cpp")));
            // model.p3d must not reach the output, and the PBO must stay in Addons with no
            // unpacked folder beside it.
            Assert.False(File.Exists(Path.Combine(addon, "model.p3d")));
            Assert.False(Directory.Exists(Path.Combine(addons, "test")));
            Assert.True(File.Exists(Path.Combine(addons, "test.pbo")));
        }

        [Fact]
        public void ExceptionsAreNotUnpacked()
        {
            writePbo("skipped", "skipped");
            File.WriteAllText(Path.Combine(work, "exceptions.txt"), "skipped.pbo\n");

            run(answers);

            Assert.False(Directory.Exists(Path.Combine(output, "skipped")));
        }

        [Fact]
        public void PrefixCannotLeadOutOfTheOutputFolder()
        {
            // From output, two levels up is root, so an obeyed prefix would write to root/escape;
            // the files must land under output/escape instead.
            writePbo("escape", "..\\..\\escape");

            run(answers);

            Assert.True(File.Exists(Path.Combine(output, "escape", "config.cpp")));
            Assert.False(Directory.Exists(Path.Combine(root, "escape")));
        }

        // A PBO holding a rapified config.bin and sub\x.rvmat, a plain script.sqf and plain.cpp, and a model.p3d
        void writePbo(string name, string prefix)
        {
            var rap = new MemoryStream();
            var w = new BinaryWriter(rap, Encoding.ASCII);
            void text(string s) => w.Write(Encoding.ASCII.GetBytes(s + "\0"));
            // Sixteen header bytes that start with the signature the unRap stub checks; the stub
            // then jumps straight to offset 16.
            w.Write(new byte[] { 0, (byte)'r', (byte)'a', (byte)'P', 0, 0, 0, 0, 8, 0, 0, 0, 0, 0, 0, 0 });
            // Root body: an empty parent name, then a one-byte entry count of 3.
            w.Write((byte)0); w.Write((byte)3);
            // The entry types are 3 for an external class, 0 for a class with a body offset (a
            // placeholder, patched below), and 4 for a delete.
            w.Write((byte)3); text("Base");
            w.Write((byte)0); text("Cfg"); long offset = rap.Position; w.Write(0);
            w.Write((byte)4); text("Old");
            // Cfg's body: parent name Base, then four entries.
            int body = (int)rap.Position;
            text("Base"); w.Write((byte)4);
            // Type 1 values with sub-types 0 (string), 1 (float) and 2 (int).
            w.Write((byte)1); w.Write((byte)0); text("text"); text("say \"hi\"");
            w.Write((byte)1); w.Write((byte)1); text("scale"); w.Write(1.5f);
            w.Write((byte)1); w.Write((byte)2); text("count"); w.Write(3);
            // A type 2 array of three items: a string, an int, and a nested array (item type 3)
            // that holds one float.
            w.Write((byte)2); text("list"); w.Write((byte)3);
            w.Write((byte)0); text("a"); w.Write((byte)2); w.Write(2); w.Write((byte)3); w.Write((byte)1); w.Write((byte)1); w.Write(0.5f);
            // Back-patches Cfg's offset. It is counted from the start of the rapified bytes, and
            // the PBO stores them unchanged, so it still holds inside config.bin.
            rap.Position = offset; w.Write(body);

            // The same rapified bytes serve config.bin and sub\x.rvmat, so both must decode to the
            // same text.
            var files = new[] { ("config.bin", rap.ToArray()), ("sub\\x.rvmat", rap.ToArray()), ("script.sqf", Encoding.ASCII.GetBytes("hint \"x\";")), ("plain.cpp", Encoding.ASCII.GetBytes("class A{};")), ("model.p3d", new byte[] { 1, 2 }) };
            w = new BinaryWriter(File.Create(Path.Combine(addons, name + ".pbo")));
            // An unnamed entry with the method value the cpbo stub treats as a header extension,
            // then 16 bytes for the other four fields, then key/value pairs ended by an empty key.
            text(""); w.Write(0x56657273); w.Write(new byte[16]);
            text("prefix"); text(prefix); text("");
            foreach (var (file, data) in files)
            {
                // Each entry gives its name, method 0 (uncompressed), original size, two zero
                // fields, and the data size the cpbo stub reads.
                text(file); w.Write(0); w.Write(data.Length); w.Write(0); w.Write(0); w.Write(data.Length);
            }
            // An empty name and 20 zero bytes end the header; the data follows in the same order
            // as the entries.
            text(""); w.Write(new byte[20]);
            foreach (var (file, data) in files)
            {
                w.Write(data);
            }
            w.Close();
        }
    }
}
