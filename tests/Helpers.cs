/*
 * Shared test plumbing: fresh temp folders and files, direct 7z runs through SevenZip.Run, WelleZo
 * verbs through the non-public Program.Run, and hzip.exe as its own process with captured output.
 * It also builds EGG and ALZ archive images byte by byte, with optional ZipCrypto encryption, so
 * the readers can be fed exact inputs, including deliberately damaged ones. Verb swaps the
 * process-wide current directory, one reason the tests run one at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

// 설정 파일·레지스트리·현재 폴더를 함께 쓰므로 차례로 돌린다.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace System.Runtime.CompilerServices { [AttributeUsage(AttributeTargets.Method)] sealed class ModuleInitializerAttribute : Attribute { } }

namespace WelleZo.Tests
{
    static class H
    {
        // 설정·비밀번호 파일(%APPDATA%\WelleZo)을 시험 실행마다 새 폴더에 둔다. 실행하는 hzip 도 물려받는다.
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Isolate() { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", NewDir()); }

        public static string NewDir()
        {
            // Each call gives a new folder under the system temp path, and nothing here deletes
            // it.
            string d = Path.Combine(Path.GetTempPath(), "wz_test_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(d);
            return d;
        }

        public static string Write(string dir, string rel, string text)
        {
            string p = Path.Combine(dir, rel);
            // Parent folders are created, so rel may contain subfolders; the full path is
            // returned.
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            File.WriteAllText(p, text);
            return p;
        }

        // 프로그램이 하듯 7z.exe 를 직접 돌린다.
        public static void SevenZ(string workDir, params string[] args)
        {
            var r = SevenZip.Run(args, workDir, null, null);
            // The 7z error output becomes the assertion message, so a failing run shows why.
            Assert.True(r.Ok, r.StdErr);
        }

        // WelleZo.exe 의 명령 (/x-smart 등). 첫 인수가 / 로 시작하면 명령이므로 파일은 상대 경로로 준다.
        public static int Verb(string cwd, params string[] argv)
        {
            string old = Environment.CurrentDirectory;
            Environment.CurrentDirectory = cwd;
            // Run is found by reflection as a non-public static method taking the argument array,
            // and its int result is the exit code. The finally restores the previous directory
            // even when Run throws.
            try { return (int)typeof(Program).GetMethod("Run", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { argv }); }
            finally { Environment.CurrentDirectory = old; }
        }

        // hzip.exe 를 따로 실행한다. 표준 입력은 닫혀 있으므로 비밀번호를 물을 수 없다.
        public static (int code, string output) Hzip(string cwd, params string[] args)
        {
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            // Climbs four levels from the test output folder, then enters hzip's output for the
            // same configuration, whose name is taken from the parent of the test's own output
            // folder.
            string exe = Path.GetFullPath(Path.Combine(bin, "..", "..", "..", "..", "hzip", "bin",
                                                       new DirectoryInfo(bin).Parent.Name, "net48", "hzip.exe"));
            // Under Mono the exe is passed to the mono launcher as its first argument.
            bool mono = Type.GetType("Mono.Runtime") != null;
            var psi = new ProcessStartInfo(mono ? "mono" : exe, (mono ? Util.QuoteArg(exe) + " " : "") + string.Join(" ", args.Select(Util.QuoteArg)))
            {
                WorkingDirectory = cwd, UseShellExecute = false, RedirectStandardInput = true,
                RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8
            };
            using (var p = Process.Start(psi))
            {
                // Closing input means any read by hzip sees end of input instead of waiting.
                p.StandardInput.Close();
                // Standard error is drained on a separate task while standard output is read, so
                // neither pipe fills up and blocks the child; the result is stdout followed by
                // stderr.
                var err = p.StandardError.ReadToEndAsync();
                string output = p.StandardOutput.ReadToEnd() + err.Result;
                p.WaitForExit();
                return (p.ExitCode, output);
            }
        }

        /// <summary>
        /// Depth-first search that returns the first matching control, or null.
        /// </summary>
        public static T Find<T>(Control c, Func<T, bool> match) where T : Control
        {
            foreach (Control k in c.Controls)
            {
                if (k is T t && match(t)) return t;
                var inner = Find(k, match);
                if (inner != null) return inner;
            }
            return null;
        }

        public static uint Crc(byte[] data)
        {
            var c = new Crc32();
            c.Update(data, data.Length);
            return c.Value;
        }

        public static byte[] Deflate(byte[] data)
        {
            var ms = new MemoryStream();
            // leaveOpen keeps ms usable after the DeflateStream is disposed, and disposing is what
            // writes the final compressed block before ToArray.
            using (var d = new DeflateStream(ms, CompressionMode.Compress, true)) d.Write(data, 0, data.Length);
            return ms.ToArray();
        }
    }

    /// <summary>시험용 EGG 항목. Method: 0 저장, 1 deflate, 3 AZO.</summary>
    class EggItem
    {
        public string Name;
        public byte[] Data = new byte[0];
        public int Method = 1;
        public bool Dir;
        public string Password;             // ZipCrypto
        public bool BadCrc;                 // 블록의 CRC 를 틀리게 적는다
        public int CutPacked;               // 압축 크기를 이만큼 줄여 적는다 (잘린 스트림)
        public uint Mode;                   // 0 이 아니면 WINDOWS 정보 대신 이 st_mode 의 POSIX 정보
    }

    static class Egg
    {
        public static readonly DateTime Time = new DateTime(2024, 5, 6, 7, 8, 10);

        /// <summary>
        /// Writes an archive header, then for each item a file block with its id and unpacked
        /// length, a name block, a time block and, when there is a password, an encryption block,
        /// closed by the repeated end marker. Files then get a data block header and their packed
        /// bytes. A last marker ends the archive.
        /// </summary>
        public static byte[] Build(params EggItem[] items)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(0x41474745u); w.Write((ushort)0x0100); w.Write(7u); w.Write(0u);
            w.Write(0x08E28222u);
            uint id = 0;
            foreach (var it in items)
            {
                // The CRC covers the plain data, before compression or encryption.
                uint crc = H.Crc(it.Data);
                byte[] packed = it.Method == 1 ? H.Deflate(it.Data) : it.Data;
                w.Write(0x0A8590E3u); w.Write(id++); w.Write((long)it.Data.Length);
                // Folders get a trailing slash in their name and no data block.
                byte[] name = Encoding.UTF8.GetBytes(it.Name + (it.Dir ? "/" : ""));
                w.Write(0x0A8591ACu); w.Write((byte)0); w.Write((ushort)name.Length); w.Write(name);
                // Block lengths match their payloads: the POSIX form is a 4-byte mode, 8 zero
                // bytes and 8 bytes of Unix seconds, 20 in all; the Windows form is an 8-byte file
                // time plus one attribute byte, 9.
                if (it.Mode != 0) { w.Write(0x1EE922E5u); w.Write((byte)0); w.Write((ushort)20); w.Write(it.Mode); w.Write(0L); w.Write((long)(Time - new DateTime(1970, 1, 1)).TotalSeconds); }
                else { w.Write(0x2C86950Bu); w.Write((byte)0); w.Write((ushort)9); w.Write(Time.ToFileTime()); w.Write((byte)(it.Dir ? 0x80 : 0x20)); }
                if (it.Password != null)
                {
                    var z = new ZipEncrypt(it.Password);
                    var head = new byte[12];
                    // The last header byte carries the top byte of the CRC, which a reader can
                    // compare after decrypting the header to detect a wrong password.
                    head[11] = (byte)(crc >> 24);
                    // The header is encrypted before the data with the same instance, because the
                    // key state carries over from byte to byte.
                    z.Encrypt(head);
                    // The length 17 is one byte, the 12-byte header and the 4-byte CRC.
                    w.Write(0x08D1470Fu); w.Write((byte)0); w.Write((ushort)17); w.Write((byte)0); w.Write(head); w.Write(crc);
                    // For stored items packed is the same array as it.Data, so it is copied before
                    // being encrypted in place.
                    packed = (byte[])packed.Clone();
                    z.Encrypt(packed);
                }
                w.Write(0x08E28222u);
                if (it.Dir) continue;
                w.Write(0x02B50C13u); w.Write((byte)it.Method); w.Write((byte)0);
                // The recorded packed size and the written bytes both drop CutPacked, so the
                // stream ends early; BadCrc stores the bitwise complement, so the check fails.
                w.Write(it.Data.Length); w.Write(packed.Length - it.CutPacked); w.Write(it.BadCrc ? ~crc : crc);
                w.Write(0x08E28222u);
                w.Write(packed, 0, packed.Length - it.CutPacked);
            }
            w.Write(0x08E28222u);
            return ms.ToArray();
        }
    }

    /// <summary>ALZ: 이름은 CP949, 크기 필드 4 바이트, deflate.</summary>
    static class Alz
    {
        public static byte[] Build(string name, byte[] data)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(0x015A4C41u); w.Write((ushort)10); w.Write((ushort)0);
            // Code page 949 encodes the Korean name.
            byte[] n = Encoding.GetEncoding(949).GetBytes(name), packed = H.Deflate(data);
            w.Write(0x015A4C42u); w.Write((ushort)n.Length); w.Write((byte)0x20);
            // Fields sit at bit shifts 25, 21, 16, 11, 5 and 0; the last one holds seconds halved,
            // so 5 stands for the 10 seconds.
            w.Write((uint)((44 << 25) | (5 << 21) | (6 << 16) | (7 << 11) | (8 << 5) | 5));     // 2024-05-06 07:08:10
            w.Write((byte)0x40); w.Write((byte)0);
            w.Write((byte)2); w.Write((byte)0); w.Write(H.Crc(data)); w.Write(packed.Length); w.Write(data.Length);
            w.Write(n); w.Write(packed);
            w.Write(0x015A4C43u); w.Write(0L); w.Write(0x025A4C43u);
            return ms.ToArray();
        }
    }

    /// <summary>시험 자료를 만들 때 쓰는 ZipCrypto 암호화.</summary>
    class ZipEncrypt
    {
        /// <summary>
        /// The three keys change with every byte, so one instance encrypts one continuous stream.
        /// </summary>
        uint k0 = 0x12345678, k1 = 0x23456789, k2 = 0x34567890;

        /// <summary>
        /// Password bytes are UTF-8, so each Korean character contributes several bytes.
        /// </summary>
        public ZipEncrypt(string password) { foreach (byte b in Encoding.UTF8.GetBytes(password)) Update(b); }

        static uint Step(uint k, byte b)
        {
            uint c = (k ^ b) & 0xFF;
            // Eight rounds of shift and conditional xor run on the low byte of k mixed with b,
            // then the rest of k, shifted right by 8, is folded in.
            for (int i = 0; i < 8; i++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            return c ^ (k >> 8);
        }

        void Update(byte b)
        {
            k0 = Step(k0, b);
            k1 = (k1 + (k0 & 0xFF)) * 134775813 + 1;
            k2 = Step(k2, (byte)(k1 >> 24));
        }

        public void Encrypt(byte[] buf)
        {
            for (int i = 0; i < buf.Length; i++)
            {
                // The keystream byte depends on k2 alone.
                uint t = (k2 | 2) & 0xFFFF;
                byte plain = buf[i];
                buf[i] ^= (byte)((t * (t ^ 1)) >> 8);
                // The keys advance with the plain byte, so this routine only encrypts; decrypting
                // would feed in the recovered plain byte.
                Update(plain);
            }
        }
    }
}
