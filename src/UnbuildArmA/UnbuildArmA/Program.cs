/*
 * Finds the game's install and output directories from the registry or the console, lets the user
 * confirm or replace them, then runs cpbo.exe on each .pbo archive in the Addons folder whose name
 * is not listed in exceptions.txt. For each extracted folder, the first line of its $PBOPREFIX$
 * file chooses the destination under the output directory. unRapDir then walks the folder
 * recursively, runs unRap.exe on every non-P3D file, copies the results into that destination and
 * deletes the extracted folder. The string helpers split paths on the platform separator and file
 * names on dots.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace UnbuildArmA
{
    class Program
    {
        static void Main(string[] args)
        {
            Console.WriteLine("unBuildArmA v1.02");
            Console.WriteLine("by SyroNix");
            Console.WriteLine("");

            string ArmADir = getArmADir();
            string workDir = getWorkDir();

            bool settings_ok = false;
            // The loop ends only on "y", "j", "yes" or "ja" in any letter case; any other answer
            // prompts for both directories again and shows them for confirmation.
            while (!settings_ok)
            {
                Console.WriteLine("");
                Console.WriteLine("Source directory: " + ArmADir + "\\Addons");
                Console.WriteLine("Output directory: " + workDir + "\\Ca");
                Console.WriteLine("");
                Console.Write("Keep these settings? (y/n): ");
                string inp = Console.ReadLine();
                if (inp.ToLower() == "y" || inp.ToLower() == "j" || inp.ToLower() == "yes" || inp.ToLower() == "ja")
                {
                    settings_ok = true;
                }
                else
                {
                    Console.WriteLine("");
                    Console.Write("Please enter your ArmA root directory: ");
                    ArmADir = Console.ReadLine();
                    Console.Write("Please enter your output directory: ");
                    workDir = Console.ReadLine();
                }
            }

            string ca_dir = workDir + Path.DirectorySeparatorChar + "ca";

            // Element 0 is the root part, so the loop rebuilds the path one level at a time and
            // creates each missing level, e.g. "P:\ca" splits into "P:" and "ca" and creates
            // "P:\ca".
            string[] ca_dirs = ca_dir.Split(Path.DirectorySeparatorChar);
            string dirsTot = "";
            // Create the output directory tree
            for (int i = 1; i < ca_dirs.GetLength(0); i++)
            {
                dirsTot += Path.DirectorySeparatorChar + ca_dirs[i];

                if (!Directory.Exists(ca_dirs[0] + dirsTot))
                {
                    Directory.CreateDirectory(ca_dirs[0] + dirsTot);
                }
            }

            // Make sure exceptions.txt exists
            if (File.Exists("exceptions.txt") == false)
            {
                // File.Create returns an open stream, and closing it releases the file so
                // ReadAllLines can open it.
                File.Create("exceptions.txt").Close();
            }

            // Each line is compared, ignoring case, with the bare archive name such as "data.pbo".
            string[] pbo_exceptions = File.ReadAllLines("exceptions.txt");
            string[] pboFiles = Directory.GetFiles(ArmADir + Path.DirectorySeparatorChar + "Addons");

            foreach (string pbo in pboFiles)
            {
                // Only the last three characters are compared with "pbo", ignoring case.
                if (pbo.Substring(pbo.Length - 3).ToLower() == "pbo" && !in_array(pbo_exceptions, getFileName(pbo)))
                {
                    Process extractor = new Process();
                    extractor.EnableRaisingEvents = false;
                    extractor.StartInfo.FileName = "cpbo.exe";
                    extractor.StartInfo.Arguments = "-y -e \"" + pbo + "\"";
                    extractor.StartInfo.CreateNoWindow = true;
                    extractor.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    extractor.StartInfo.UseShellExecute = true;

                    extractor.Start();
                    // Waiting for the extractor ensures the extracted folder and its $PBOPREFIX$
                    // file exist before they are read.
                    extractor.WaitForExit();

                    // The extracted folder is the archive path minus its four-character ".pbo"
                    // ending, e.g. "...\Addons\data.pbo" gives "...\Addons\data". Only the first
                    // line of $PBOPREFIX$ is used, and the file is deleted before unRapDir so it
                    // is not copied.
                    string[] pboPrefix = File.ReadAllLines(pbo.Substring(0, (pbo.Length - 4)) + Path.DirectorySeparatorChar + "$PBOPREFIX$");
                    File.Delete(pbo.Substring(0, (pbo.Length - 4)) + Path.DirectorySeparatorChar + "$PBOPREFIX$");

                    unRapDir((pbo.Substring(0, (pbo.Length - 4))), pboPrefix[0], workDir);
                }
            }
        }

        /// <summary>
        /// Matches the subkey names case-insensitively before opening them and returns their MAIN
        /// value. If either subkey is absent, the user is asked for the directory instead.
        /// </summary>
        static string getWorkDir()
        {
            RegistryKey rkey = Registry.LocalMachine;
            rkey = rkey.OpenSubKey("SOFTWARE");
            if (in_array(rkey.GetSubKeyNames(), "Bohemia Interactive Studio"))
            {
                rkey = rkey.OpenSubKey("Bohemia Interactive Studio");
                if (in_array(rkey.GetSubKeyNames(), "BI's Tools drive"))
                {
                    rkey = rkey.OpenSubKey("BI's Tools drive");

                    Console.WriteLine("Tools directory found at: " + rkey.GetValue("MAIN").ToString());
                    return rkey.GetValue("MAIN").ToString();
                }
            }

            Console.Write("Please enter your output directory: ");
            string workDir = Console.ReadLine();
            return workDir;
        }

        /// <summary>
        /// Uses the same registry lookup as getWorkDir but reads the ArmA subkey, falling back to a
        /// console prompt.
        /// </summary>
        static string getArmADir()
        {
            RegistryKey rkey = Registry.LocalMachine;
            rkey = rkey.OpenSubKey("SOFTWARE");
            if (in_array(rkey.GetSubKeyNames(), "Bohemia Interactive Studio"))
            {
                rkey = rkey.OpenSubKey("Bohemia Interactive Studio");
                if (in_array(rkey.GetSubKeyNames(), "ArmA"))
                {
                    rkey = rkey.OpenSubKey("ArmA");

                    Console.WriteLine("ArmA directory found at: " + rkey.GetValue("MAIN").ToString());
                    return rkey.GetValue("MAIN").ToString();
                }
            }

            Console.Write("Please enter your ArmA root directory: ");
            string armaDir = Console.ReadLine();
            return armaDir;
        }

        /// <summary>
        /// Linear search that ignores letter case and returns false for an empty array.
        /// </summary>
        static bool in_array(string[] subkeys, string findkey)
        {
            foreach (string sk in subkeys)
            {
                if (sk.ToLower() == findkey.ToLower())
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Recursively removes the copied unRap.exe and rapTypes.txt from pdir and all of its
        /// subfolders.
        /// </summary>
        static void deleteRaps(string pdir)
        {
            if (File.Exists(pdir + "\\unRap.exe"))
            {
                File.Delete(pdir + "\\unRap.exe");
            }

            if (File.Exists(pdir + "\\rapTypes.txt"))
            {
                File.Delete(pdir + "\\rapTypes.txt");
            }

            string[] dirsf = Directory.GetDirectories(pdir);
            foreach (string sdir in dirsf)
            {
                deleteRaps(sdir);
            }
        }

        /// <summary>
        /// tgtDir is the extracted folder, whereTo is a backslash-separated prefix and moveDir is
        /// the output root. For example, prefix "ca\data" with moveDir "P:" gives the destination
        /// "P:\ca\data". baseDir keeps the starting root, so every part of the prefix is checked
        /// against that same folder.
        /// </summary>
        static void unRapDir(string tgtDir, string whereTo, string moveDir)
        {
            string[] dirs = whereTo.Split('\\');
            string baseDir = moveDir;
            foreach (string ldir in dirs)
            {
                // Ignore prefix parts that would lead out of the output folder
                if (!isInsideDir(baseDir, moveDir + Path.DirectorySeparatorChar + ldir))
                {
                    continue;
                }

                if (!Directory.Exists(moveDir + Path.DirectorySeparatorChar + ldir))
                {
                    Directory.CreateDirectory(moveDir + Path.DirectorySeparatorChar + ldir);
                }

                moveDir = moveDir + Path.DirectorySeparatorChar + ldir;
            }

            // The file list is taken before the helper tools are copied in, so unRap.exe and
            // rapTypes.txt are not processed themselves.
            string[] sourceF = Directory.GetFiles(tgtDir);
            Console.WriteLine(tgtDir);
            File.Copy("unRap.exe", tgtDir + Path.DirectorySeparatorChar + "unRap.exe", true);
            File.Copy("rapTypes.txt", tgtDir + Path.DirectorySeparatorChar + "rapTypes.txt", true);

            foreach (string fname in sourceF)
            {
                string fileDir = getFileDir(fname);
                string file = getFileName(fname);
                string fileMName = getFileMainName(file);
                string filetype = getFileExt(file);

                // Skip P3D files.
                if (filetype.ToLower() != "p3d")
                {
                    Process rapper = new Process();
                    rapper.EnableRaisingEvents = false;
                    rapper.StartInfo.FileName = (tgtDir + Path.DirectorySeparatorChar + "unRap.exe");
                    rapper.StartInfo.Arguments = "\"" + fname + "\" -nc";
                    // unRap.exe runs with tgtDir as its working directory, next to its copied
                    // rapTypes.txt.
                    rapper.StartInfo.WorkingDirectory = tgtDir;
                    rapper.StartInfo.CreateNoWindow = true;
                    rapper.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    rapper.StartInfo.UseShellExecute = true;

                    rapper.Start();
                    rapper.WaitForExit();

                    // If the file is not a .cpp and unRap left a .cpp with the same base name, the
                    // source is deleted and the .cpp is copied. It is named with the original
                    // extension, except .bin, which becomes .cpp: "config.bin" gives "config.cpp",
                    // while "x.rvmat" gives the .cpp text saved as "x.rvmat".
                    if (filetype.ToLower() != "cpp" && File.Exists(fileDir + fileMName + ".cpp") == true)
                    {
                        File.Delete(fname);

                        if (filetype != "bin" && filetype != "cpp")
                        {
                            File.Copy((fileDir + fileMName + ".cpp"), (moveDir + Path.DirectorySeparatorChar + fileMName + "." + filetype), true);
                        }
                        else
                        {
                            File.Copy((fileDir + fileMName + ".cpp"), (moveDir + Path.DirectorySeparatorChar + fileMName + ".cpp"), true);
                        }
                    }
                    else
                    {
                        // When no converted .cpp exists, the file is copied unchanged.
                        File.Copy(fname, (moveDir + Path.DirectorySeparatorChar + fileMName + "." + filetype), true);
                    }
                }
            }

            // Each subfolder's own name is passed as its prefix, so its output lands one level
            // below the current destination.
            string[] dirsf = Directory.GetDirectories(tgtDir);
            foreach (string sdir in dirsf)
            {
                unRapDir(sdir, getFileName(sdir), moveDir);
            }

            // Files are listed again after processing. Every file except those ending in .pbo or
            // .ign, compared case-sensitively, is deleted before the folder itself is removed. The
            // recursive calls have already removed the subfolders.
            sourceF = Directory.GetFiles(tgtDir);
            foreach (string fname in sourceF)
            {
                string fileDir = getFileDir(fname);
                string file = getFileName(fname);
                string fileMName = getFileMainName(file);
                string filetype = getFileExt(file);

                if (filetype != "pbo" && filetype != "ign")
                {
                    File.Delete(fname);
                }
            }

            Directory.Delete(tgtDir);
        }

        /// <summary>
        /// Both paths end in a separator before comparing, so "P:\cab" does not count as inside
        /// "P:\ca", and a part such as ".." that resolves above baseDir returns false.
        /// </summary>
        private static bool isInsideDir(string baseDir, string path)
        {
            string fullBase = Path.GetFullPath(baseDir + Path.DirectorySeparatorChar);
            string fullPath = Path.GetFullPath(path) + Path.DirectorySeparatorChar;
            return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the text after the last dot, e.g. "a.b.cpp" gives "cpp". A name without a dot is
        /// returned whole.
        /// </summary>
        static string getFileExt(string realFileName)
        {
            char[] dot = { '.' };
            string[] fileExt = realFileName.Split(dot);
            return fileExt[fileExt.GetLength(0) - 1];
        }

        /// <summary>
        /// Rejoins every dot-separated part except the last, e.g. "a.b.cpp" gives "a.b". A name
        /// without a dot gives "".
        /// </summary>
        static string getFileMainName(string realFileName)
        {
            char[] dot = { '.' };
            string[] fileTree = realFileName.Split(dot);
            string retStr = "";
            for (int i = 0; i < fileTree.GetLength(0) - 1; i++)
            {
                retStr += fileTree[i];
                if (i < fileTree.GetLength(0) - 2) retStr += ".";
            }
            return retStr;
        }

        /// <summary>
        /// Returns the last separator-delimited segment, i.e. a file or folder name.
        /// </summary>
        static string getFileName(string fileName)
        {
            char[] div = { Path.DirectorySeparatorChar };
            string[] tmpFileName = fileName.Split(div);
            return tmpFileName[tmpFileName.GetLength(0) - 1];
        }

        /// <summary>
        /// Returns everything before the last segment with a trailing separator, e.g. "C:\x\y.bin"
        /// gives "C:\x\". Callers can therefore append a file name directly.
        /// </summary>
        static string getFileDir(string fileName)
        {
            char[] div = { Path.DirectorySeparatorChar };
            string[] tmpFileName = fileName.Split(div); ;
            string tmpDir = "";
            for (int i = 0; i < tmpFileName.GetLength(0) - 1; i++)
            {
                tmpDir += tmpFileName[i] + Path.DirectorySeparatorChar;
            }
            return tmpDir;
        }
    }
}
