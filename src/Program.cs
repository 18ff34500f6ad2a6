/*
 * Minifies web resources by running an external compressor, launched from the executable's folder,
 * over CSS, JavaScript and ASP.NET markup files. The arguments pick one of three paths. An empty
 * first argument packs the files lying in the executable's folder. A folder argument copies that
 * tree to an output folder and packs the copy recursively. A leading "-f" compresses a list of
 * files and concatenates the results into one file. Each path builds one Process and reuses it,
 * waiting for exit before the next start, so files are compressed one at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.AccessControl;
using System.Text;

namespace ResourcePacker
{
    class Program
    {
        /// <summary>
        /// Folder of the running assembly: the jar is resolved here, it is the compressor's working
        /// directory, it is what RawPack scans, and it is the root of the per-type folders Pack
        /// moves results into.
        /// </summary>
        static string bPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        const string fileName = "yuicompressor-2.4.2.jar";

        static void Main(string[] args)
        {
            ReadArgsAndExecute(args);

            // Blocks until Enter is pressed in every mode, including after the merge-mode error.
            Console.ReadLine();
        }

        static void ReadArgsAndExecute(string[] args)
        {
            int l = args.Length;
            // Exactly one or two arguments always take this branch, even when the first is "-f",
            // so merge mode needs at least three arguments.
            if (l.Equals(1) || l.Equals(2))
            {
                Execute(args[0], l.Equals(2) ? args[1] : null);
            }
            else if (l > 0 && args[0].Equals("-f"))             
            {
                IList<string> fnames = new List<string>();
                string outputFile = null;
                bool readFiles = true;
                string type = "js";
                // Names are collected until "--type" or "-o". For "-f a.js b.js --type css -o
                // out.css" this gives files a.js and b.js, type css and output out.css. Names
                // after "--type" are not collected, and "-o" ends parsing.
                for (int i = 1; i < args.Length; i++)
                {
                    if (args[i].Equals("-o"))
                    {
                        outputFile = args[i + 1];
                        break;
                    }
                    else if (args[i].Equals("--type"))
                    {
                        type = args[i + 1];
                        readFiles = false;
                    }

                    if (readFiles)
                    {
                        fnames.Add(args[i]);
                    }
                }
                if (outputFile == null)
                {
                    Console.WriteLine("Merge mode needs an output file: -o <file>");
                    Environment.ExitCode = 1;
                    return;
                }
                CompressAndMerge(fnames, type, outputFile);                
            }
        }

        /// <summary>
        /// Runs the compressor once per file into numbered temp files, then reads them back in
        /// counter order so the merged output keeps the argument order.
        /// </summary>
        private static void CompressAndMerge(IList<string> fileNames, string type, string outputFile)
        {
            StringBuilder sb = new StringBuilder();
            Process p = CreateProcess();
            int order = 0;
            foreach (string fname in fileNames)
            {
                // The unquoted relative output name, such as "0-f.tmp", resolves against the
                // working directory set in CreateProcess.
                p.StartInfo.Arguments = string.Format("\"{0}\" --type {1} --charset utf-8 -o {2}-f.tmp", fname, type, order); 
                p.Start();
                p.WaitForExit();
                order++;
            }

            // The order and the number of files here come from the counter, not from the file
            // names. The compressor wrote them in its working folder, the executable's folder.
            for (int i = 0; i < order; i++)
            {
                string file = Path.Combine(bPath, i + "-f.tmp");
                using (StreamReader sr = new StreamReader(file))
                {
                    sb.AppendLine(sr.ReadToEnd());
                    // Each file's text is followed by an empty line, which separates the merged
                    // parts.
                    sb.AppendLine("");
                }
                File.Delete(file);
            }

            // The false flag overwrites any existing output instead of appending to it.
            using (TextWriter tw = new StreamWriter(outputFile, false))
            {
                tw.Write(sb.ToString());
            }
        }

        /// <summary>
        /// Only an empty or null first argument reaches RawPack. Any other value is treated as a
        /// source folder.
        /// </summary>
        private static void Execute(string inputPath, string outputPath)
        {
            Process p = CreateProcess();

            if (string.IsNullOrEmpty(inputPath))
            {
                RawPack(p);
            }
            else
            {
                ExtendedPack(p, inputPath, outputPath);
            }
        }

        /// <summary>
        /// Callers set Arguments before every Start. Reusing the object is possible because every
        /// Start is followed by WaitForExit.
        /// </summary>
        private static Process CreateProcess()
        {
            Process p = new Process();
            p.StartInfo.WorkingDirectory = bPath;
            p.StartInfo.CreateNoWindow = true;
            p.StartInfo.FileName = Path.Combine(bPath, fileName);
            return p;
        }

        private static void ExtendedPack(Process p, string inputPath, string outputPath)
        {
            if (string.IsNullOrEmpty(outputPath))
            {
                // The default target is "v." plus the eight-digit year, month and day, under the
                // executable's folder, so two runs on the same day share a folder.
                outputPath = Path.Combine(bPath, string.Format("v.{0}", DateToISO()));
            }

            Console.WriteLine("Packing folder \"{0}\" to \"{1}\" {2}", inputPath, outputPath, DateTime.Now);

            if (!Directory.Exists(outputPath))
            {
                DirectoryInfo info = Directory.CreateDirectory(outputPath);
                info.SetAccessControl(new DirectorySecurity(outputPath, AccessControlSections.Access));
            }

            DirectoryInfo source = new DirectoryInfo(inputPath);
            DirectoryInfo target = new DirectoryInfo(outputPath);
            // Packing runs on the copy, so the compressed output is written into the target tree,
            // not the source.
            CopyTree(source, target);

            PackAll(target, p);
        }

        /// <summary>
        /// Recursively mirrors the tree, overwriting files that already exist in the target.
        /// </summary>
        private static void CopyTree(DirectoryInfo source, DirectoryInfo target)
        {
            if (!Directory.Exists(target.FullName))
            {
                DirectoryInfo info = Directory.CreateDirectory(target.FullName);
                info.SetAccessControl(new DirectorySecurity(target.FullName, AccessControlSections.Access));
            }

            foreach (FileInfo fi in source.GetFiles())
            {
                string fileExt = fi.Extension.ToLowerInvariant();
                // The lowercased comparison excludes ".cs" files in any letter case.
                if(!fileExt.Equals(".cs"))
                {
                    fi.CopyTo(Path.Combine(target.ToString(), fi.Name), true); 
                }
            }

            foreach (DirectoryInfo diSourceSub in source.GetDirectories())
            {
                string directoryName = diSourceSub.Name.ToLowerInvariant();
                if (directoryName.IndexOf("svn").Equals(-1) && directoryName.IndexOf("resharper").Equals(-1))
                {
                    DirectoryInfo nextTargetSubDir = target.CreateSubdirectory(diSourceSub.Name);
                    // The new subfolder receives the access rules read from its source folder.
                    nextTargetSubDir.SetAccessControl(new DirectorySecurity(diSourceSub.FullName, AccessControlSections.Access));
                    CopyTree(diSourceSub, nextTargetSubDir);
                }
            }
        }

        /// <summary>
        /// Markup files are compressed with the css type and no ".pack" suffix, so each output name
        /// equals its input name. CSS and JavaScript files get a ".pack" name.
        /// </summary>
        private static void PackAll(DirectoryInfo target, Process p)
        {
            foreach (FileInfo fi in target.GetFiles("*.aspx"))
            {
                Pack(p, "css", target.Name, fi.FullName, false);
            }

            foreach (FileInfo fi in target.GetFiles("*.master"))
            {
                Pack(p, "css", target.Name, fi.FullName, false);
            }

            foreach (FileInfo fi in target.GetFiles("*.ascx"))
            {
                Pack(p, "css", target.Name, fi.FullName, false);
            }

            foreach (FileInfo fi in target.GetFiles("*.css"))
            {
                Pack(p, "css", fi.FullName);
            }

            foreach (FileInfo fi in target.GetFiles("*.js"))
            {
                Pack(p, "js", fi.FullName);
            }

            // Recursion uses the same folder filter as CopyTree.
            foreach (DirectoryInfo diTargetSub in target.GetDirectories())
            {
                string directoryName = diTargetSub.Name.ToLowerInvariant();
                if (directoryName.IndexOf("svn").Equals(-1) && directoryName.IndexOf("resharper").Equals(-1))
                {
                    PackAll(diTargetSub, p);
                }
            }
        }

        /// <summary>
        /// Packs only the top level of the executable's folder. Results end up in its "css", "js"
        /// and "aspx" subfolders when the move in Pack succeeds.
        /// </summary>
        private static void RawPack(Process p)
        {
            Console.WriteLine("Packing css {0}", DateTime.Now);
            string[] files = Directory.GetFiles(bPath, "*.css");
            foreach (string fname in files)
            {
                Pack(p, "css", fname);
            }

            Console.WriteLine("Packing js {0}", DateTime.Now);
            string[] jsfiles = Directory.GetFiles(bPath, "*.js");
            foreach (string fname in jsfiles)
            {
                Pack(p, "js", fname);
            }

            Console.WriteLine("Packing aspx {0}", DateTime.Now);
            string[] aspxFiles = Directory.GetFiles(bPath, "*.aspx");
            foreach (string fname in aspxFiles)
            {
                // Input and output names match here, so the move in Pack takes the markup file
                // itself out of the executable's folder into "aspx".
                Pack(p, "css", "aspx", fname, false);
            }
        }

        /// <summary>
        /// Compresses one file beside its source, then tries to move the result into a folder named
        /// by folderName under the executable's folder. That folder is created even when nothing is
        /// moved into it.
        /// </summary>
        private static void Pack(Process p, string type, string folderName, string fName, bool setPack)
        {
            FileInfo fi = new FileInfo(fName);

            // Any name containing "pack" is skipped. This keeps earlier ".pack" outputs from being
            // compressed again, and also skips names such as "backpack.css".
            if (fi.Name.IndexOf("pack").Equals(-1))
            {
                string outputFile = setPack ? RenameFile(fi, ".pack") : RenameFile(fi);

                FileInfo ofi = new FileInfo(outputFile);

                // Both paths are quoted, so spaces in folder names survive. The output goes into
                // the source file's own folder.
                p.StartInfo.Arguments = string.Format("\"{0}\" --type {1} --charset utf-8 -o \"{2}\"", fi.FullName, type, Path.Combine(fi.Directory.FullName, ofi.Name));
                p.Start();
                p.WaitForExit();

                string targetFolder = Path.Combine(bPath, folderName);
                if (!Directory.Exists(targetFolder))
                {
                    DirectoryInfo info = Directory.CreateDirectory(targetFolder);
                    info.SetAccessControl(new DirectorySecurity(targetFolder, AccessControlSections.Access));
                }

                // The move looks for the output in the executable's folder, so it only finds a
                // file when the input lived there; it then replaces a packed file from an earlier
                // run. Otherwise the failure is swallowed and the output stays beside its source.
                string packedFile = Path.Combine(bPath, ofi.Name);
                string movedFile = Path.Combine(targetFolder, ofi.Name);
                try
                {
                    if (File.Exists(packedFile))
                    {
                        File.Delete(movedFile);
                    }
                    File.Move(packedFile, movedFile);
                }
                catch(Exception)
                {
                    //ignore
                }
            }
        }

        /// <summary>
        /// Uses the type as the destination folder name and adds the ".pack" suffix.
        /// </summary>
        private static void Pack(Process p, string type, string fName)
        {
            Pack(p, type, type, fName, true);
        }

        private static string RenameFile(FileInfo fi, string append)
        {
            // Example: "site.css" with ".pack" becomes "site.pack.css". With null the name is
            // unchanged. Only the last extension is followed by the appended text.
            return string.Format("{0}{1}{2}", Path.GetFileNameWithoutExtension(fi.Name), append, fi.Extension);
        }

        private static string RenameFile(FileInfo fi)
        {
            return RenameFile(fi, null);
        }

        /// <summary>
        /// A null argument means the current local time. The result is eight digits with no
        /// separators.
        /// </summary>
        private static string DateToISO(DateTime? dateTime)
        {
            if (!dateTime.HasValue)
            {
                dateTime = DateTime.Now;
            }
            return string.Format("{0:yyyyMMdd}", dateTime);
        }

        private static string DateToISO()
        {
            return DateToISO(null);
        }
    }
}
