using System.Collections.Generic;

namespace WelleZo
{
    public class ExtractOptions
    {
        /// <summary>Auto / Here / ToFolder / Custom</summary>
        public ExtractMode Mode;

        /// <summary>목적지 폴더</summary>
        public string Dest;

        /// <summary>"auto" | "never" | "always"</summary>
        public string CustomFolder = "auto";

        public string Password;                                     // 알려진 암호
        /// <summary>
        /// These defaults take the Settings values at the moment the object is created. Later
        /// Settings changes do not reach an existing instance.
        /// </summary>
        public string Overwrite = Settings.Overwrite;
        public bool OpenFolder = Settings.OpenFolderAfterExtract;
        public bool DeleteArchive = Settings.DeleteArchiveAfterExtract;
    }

    public class CompressOptions
    {
        public List<string> Inputs = new List<string>();            // 파일/폴더 경로
        public string Output;                                       // 최종 경로
        public string Format = "zip";                               // 7z zip exe tar gz xz bz2 tgz txz tbz2 wim
        public int Level = 5;                                       // 0 저장 ~ 9 극한
        public string Password;
        public bool EncryptNames = false;                           // 7z: -mhe
        public bool ZipCrypto = false;                              // zip 구형 암호화
        /// <summary>
        /// Like the other Settings-based defaults, this is fixed from Settings.ZipUtf8 at
        /// construction.
        /// </summary>
        public string ZipNames = Settings.ZipUtf8 ? "utf8" : "auto"; // auto utf8 cp949
        public int Threads = 0;                                     // 0이면 on
        public bool Solid = true;
        public string Volume;                                       // "100m" 등
        public bool DeleteAfter = false;
        public bool OpenFolder = Settings.OpenFolderAfterCompress;
        public bool Separate = false;                               // 항목마다 따로

        /// <summary>
        /// Compound formats map to the double tar extension, so "tgz" gives ".tar.gz". Any other
        /// value just gets a dot prefix: "7z" gives ".7z" and null gives ".".
        /// </summary>
        public static string ExtOf(string fmt)
        {
            switch (fmt)
            {
                case "tgz": return ".tar.gz";
                case "txz": return ".tar.xz";
                case "tbz2": return ".tar.bz2";
                default: return "." + fmt;
            }
        }
    }
}
