/*
 * Reads EGG and ALZ archives directly and reports results in the same shape as a 7z.exe run. List
 * formats a `7z l -slt`-style listing, and Extract and Test both go through Process, which picks
 * the requested items and calls Decode for each file. Read dispatches on the first four bytes to
 * ReadEgg or ReadAlz. Those parse the headers into Items whose Blocks record where each compressed
 * run sits in the file, without reading it. Decode later seeks the same stream to each block and
 * reads it through a Part, which limits reading to the packed length and decrypts on the fly. It
 * then decompresses the data and checks the CRC and, for AES, the HMAC code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using SharpCompress.Compressors.BZip2;
using SharpCompress.Compressors.LZMA;

namespace WelleZo
{
    /// <summary>
    /// 알집의 EGG · ALZ 형식. 7-Zip 은 둘 다 못 읽으므로 직접 읽고,
    /// 결과는 7z.exe 를 돌린 것과 같은 모양(SevenZipResult)으로 돌려준다.
    /// </summary>
    public static class KoreanArchive
    {
        public static bool Handles(string path)
        {
            string ext = Path.GetExtension(path).ToLowerInvariant();
            return ext == ".egg" || ext == ".alz";
        }

        // EGG 서명
        const uint EggHeader = 0x41474745, End = 0x08E28222, FileSig = 0x0A8590E3, NameSig = 0x0A8591AC,
                   CommentSig = 0x04C63672, WindowsSig = 0x2C86950B, EncryptSig = 0x08D1470F, BlockSig = 0x02B50C13,
                   SolidSig = 0x24E5A060, PosixSig = 0x1EE922E5;
        // ALZ 서명
        const uint AlzHeader = 0x015A4C41, AlzFile = 0x015A4C42, AlzDir = 0x015A4C43, AlzEnd = 0x025A4C43;

        /// <summary>
        /// Used for ALZ names and passwords, for EGG names whose code page is 0, and for EGG
        /// comments flagged with 0x08.
        /// </summary>
        static readonly Encoding Cp949 = Encoding.GetEncoding(949);

        /// <summary>
        /// Offset is the stream position of the first packed byte, Packed and Size are the
        /// compressed and uncompressed lengths, and Crc is the CRC-32 that Decode compares against
        /// the uncompressed bytes.
        /// </summary>
        class Block { public long Offset, Packed, Size; public uint Crc; public int Method; }

        class Item
        {
            public string Path = "";
            public bool IsDir, Alz;
            public long Size;
            public DateTime Modified = DateTime.MinValue;
            public int Cipher = -1;                 // -1 없음, 0 ZipCrypto, 1 AES-128, 2 AES-256, 5·6 LEA
            public byte[] CipherData;               // 암호 머리 (EGG: 방식 바이트 다음, ALZ: 12 바이트)
            public byte Check;                      // ZipCrypto 확인 바이트
            public readonly List<Block> Blocks = new List<Block>();
        }

        /// <summary>
        /// Items are kept in header order, which is also the order Process extracts them in.
        /// </summary>
        class Archive { public string Type, Comment = ""; public bool Solid; public readonly List<Item> Items = new List<Item>(); }

        // 방식 번호: EGG 의 것을 그대로 쓰고, ALZ 는 0 → 0, 2(deflate) → 1, 나머지는 10 + 번호
        static string MethodName(int m)
        {
            // Case 11 is ALZ method 1 after the 10 + number mapping, and it is shown as BZip2 in
            // the listing.
            switch (m)
            {
                case 0: return "Store";
                case 1: return "Deflate";
                case 2: case 11: return "BZip2";
                case 3: return "AZO";
                case 4: return "LZMA";
                default: return "Unknown";
            }
        }

        /// <summary>
        /// Indexed by Item.Cipher. Slots 3 and 4 are empty, so List's Trim leaves just the method
        /// name for them.
        /// </summary>
        static readonly string[] CipherNames = { "ZipCrypto", "AES-128", "AES-256", "", "", "LEA-128", "LEA-256" };

        // ── 읽기
        static Archive Read(Stream s)
        {
            // BinaryReader reads little-endian values. The reader is not disposed here, because
            // the caller's using block owns the stream.
            var r = new BinaryReader(s);
            uint sig = r.ReadUInt32();
            if (sig == EggHeader) return ReadEgg(r);
            if (sig == AlzHeader) return ReadAlz(r);
            // An unknown signature throws, and List and Process turn that into the CannotOpen
            // result.
            throw new InvalidDataException();
        }

        static Archive ReadEgg(BinaryReader r)
        {
            var a = new Archive { Type = "egg" };
            // The version word must be 0x0100, and the 8 bytes after it are skipped.
            if (r.ReadUInt16() != 0x0100) throw new InvalidDataException();
            r.ReadBytes(8);
            uint sig;
            // The first loop covers the archive-level fields up to End, and only the solid marker
            // is kept from them.
            while ((sig = r.ReadUInt32()) != End)
            {
                if (sig == SolidSig) a.Solid = true;
                SkipField(r);
            }
            // Maps file ids to items, so that a later name field can refer to its parent folder by
            // id.
            var byId = new Dictionary<uint, Item>();
            // cur is the most recent file header, and every block header that follows belongs to
            // it.
            Item cur = null;
            while ((sig = r.ReadUInt32()) != End)
            {
                if (sig == FileSig)
                {
                    uint id = r.ReadUInt32();
                    // A file header is an id and an 8-byte size, followed by signature-led fields
                    // until End.
                    cur = new Item { Size = r.ReadInt64() };
                    byId[id] = cur;
                    a.Items.Add(cur);
                    while ((sig = r.ReadUInt32()) != End) ReadFileField(r, sig, cur, byId);
                }
                else if (sig == BlockSig)
                {
                    // The layout is a method byte, one skipped byte, 32-bit size, 32-bit packed
                    // size, CRC, and then End.
                    var b = new Block { Method = r.ReadByte() };
                    r.ReadByte();
                    b.Size = r.ReadUInt32();
                    b.Packed = r.ReadUInt32();
                    b.Crc = r.ReadUInt32();
                    // A block that appears before any file header is rejected.
                    if (r.ReadUInt32() != End || cur == null) throw new InvalidDataException();
                    b.Offset = r.BaseStream.Position;
                    cur.Blocks.Add(b);
                    // The packed data is skipped so the header scan can continue, and Decode comes
                    // back to Offset later.
                    r.BaseStream.Position += b.Packed;
                }
                else if (sig == CommentSig)
                {
                    byte flags = r.ReadByte();
                    byte[] text = r.ReadBytes(FieldSize(r, flags));
                    // Flag bit 0x08 selects CP949; otherwise the comment is read as UTF-8.
                    a.Comment = ((flags & 0x08) != 0 ? Cp949 : Encoding.UTF8).GetString(text);
                }
                else SkipField(r);
            }
            return a;
        }

        /// <summary>
        /// Flag bit 0x01 selects a 4-byte length; otherwise the length is 2 bytes. For example,
        /// flags 0x01 reads an Int32.
        /// </summary>
        static int FieldSize(BinaryReader r, byte flags) { return (flags & 0x01) != 0 ? r.ReadInt32() : r.ReadUInt16(); }
        /// <summary>
        /// Reads the flag byte, then the length, and jumps past the body without reading it.
        /// </summary>
        static void SkipField(BinaryReader r) { int n = FieldSize(r, r.ReadByte()); r.BaseStream.Position += n; }

        static void ReadFileField(BinaryReader r, uint sig, Item cur, Dictionary<uint, Item> byId)
        {
            byte flags = r.ReadByte();
            int size = FieldSize(r, flags);
            // next is the end of the field, so the final seek lands after it however much of the
            // field was actually read.
            long next = r.BaseStream.Position + size;
            if (sig == NameSig)
            {
                // Flag 0x08 means a 2-byte code page follows; otherwise the name is UTF-8 (65001).
                int cp = (flags & 0x08) != 0 ? r.ReadUInt16() : 65001;
                Item parent = null;
                // Flag 0x10 means a 4-byte parent id follows. An unknown id leaves parent null, so
                // the name is taken from the root.
                if ((flags & 0x10) != 0) byId.TryGetValue(r.ReadUInt32(), out parent);
                long start = r.BaseStream.Position;
                // 크기에 앞의 코드 페이지·부모 번호가 들어가는지는 만든 쪽마다 다르다.
                // 들어간다고 보고 읽되, 그 뒤가 아는 서명이 아니면 이름 길이로 본다.
                int prefix = (int)(start - (next - size)), len = size - prefix;
                if (prefix > 0)
                {
                    r.BaseStream.Position = start + len;
                    uint after = r.ReadUInt32();
                    if (after != End && after != WindowsSig && after != PosixSig && after != EncryptSig && after != CommentSig) len = size;
                    r.BaseStream.Position = start;
                }
                string name = Encoding.GetEncoding(cp == 0 ? 949 : cp).GetString(r.ReadBytes(len));
                // A trailing '/' marks a folder, and Normalize then strips it from the path.
                cur.IsDir |= name.EndsWith("/");
                cur.Path = Normalize((parent != null ? parent.Path + "\\" : "") + name);
                // next is moved to just after the name, because the field end computed earlier may
                // not apply when len was taken as the whole size.
                next = start + len;
            }
            else if (sig == WindowsSig)
            {
                // A 64-bit FILETIME is followed by an attribute byte whose 0x80 bit marks a
                // folder, and IsDir is ORed so any source can set it.
                cur.Modified = DateTime.FromFileTime(r.ReadInt64());
                cur.IsDir |= (r.ReadByte() & 0x80) != 0;
            }
            else if (sig == PosixSig)
            {
                cur.IsDir |= (r.ReadUInt32() & 0xF000) == 0x4000;      // st_mode 의 S_IFDIR
                r.ReadBytes(8);                                          // uid, gid
                // A Windows time that was read earlier wins over the POSIX time.
                if (cur.Modified == DateTime.MinValue) cur.Modified = DateTimeOffset.FromUnixTimeSeconds(r.ReadInt64()).LocalDateTime;
            }
            else if (sig == EncryptSig)
            {
                // The method byte is followed by the rest of the field, kept raw for Decode to
                // take salt, verifier and code from.
                cur.Cipher = r.ReadByte();
                cur.CipherData = r.ReadBytes(size - 1);
                if (cur.Cipher == 0) cur.Check = cur.CipherData[15];      // 12 바이트 머리 + CRC32, 그 최상위 바이트
            }
            r.BaseStream.Position = next;
        }

        /// <summary>
        /// ALZ is a run of local file headers, each followed directly by its data. Reading stops at
        /// the first directory or end signature.
        /// </summary>
        static Archive ReadAlz(BinaryReader r)
        {
            var a = new Archive { Type = "alz" };
            // The 4 bytes after the header signature are skipped.
            r.ReadBytes(4);
            while (true)
            {
                uint sig = r.ReadUInt32();
                if (sig == AlzDir || sig == AlzEnd) return a;
                if (sig != AlzFile) throw new InvalidDataException();
                int nameLen = r.ReadUInt16();
                byte attr = r.ReadByte();
                uint dos = r.ReadUInt32();
                byte desc = r.ReadByte();
                r.ReadByte();
                var it = new Item { Alz = true, IsDir = (attr & 0x10) != 0, Modified = DosTime(dos) };
                var b = new Block();
                // The high nibble of desc is the byte width of the size fields, and 0 means there
                // are no sizes or block. For example, desc 0x41 gives width 4 with the encrypted
                // bit set.
                int w = desc >> 4;
                if (w > 0)
                {
                    int m = r.ReadByte();
                    b.Method = m == 0 ? 0 : m == 2 ? 1 : 10 + m;
                    r.ReadByte();
                    b.Crc = r.ReadUInt32();
                    b.Packed = ReadWidth(r, w);
                    b.Size = ReadWidth(r, w);
                    it.Blocks.Add(b);
                }
                // When the width is 0, b is a fresh block with Size 0 that was never added, so the
                // item has no blocks and size 0.
                it.Size = b.Size;
                it.Path = Normalize(Cp949.GetString(r.ReadBytes(nameLen)));
                if ((desc & 0x01) != 0)
                {
                    it.Cipher = 0;
                    it.CipherData = r.ReadBytes(12);
                    // With desc flag 0x08, the check byte is bits 8–15 of the DOS time; otherwise
                    // it is the CRC's top byte.
                    it.Check = (byte)((desc & 0x08) != 0 ? dos >> 8 : b.Crc >> 24);
                }
                // Data starts after the 12-byte cipher header when one is present. Skipping Packed
                // lands on the next header.
                b.Offset = r.BaseStream.Position;
                r.BaseStream.Position += b.Packed;
                a.Items.Add(it);
            }
        }

        /// <summary>
        /// Any width other than 1, 2, 4 or 8 throws, and the caller reports that as CannotOpen.
        /// </summary>
        static long ReadWidth(BinaryReader r, int w)
        {
            switch (w)
            {
                case 1: return r.ReadByte();
                case 2: return r.ReadUInt16();
                case 4: return r.ReadUInt32();
                case 8: return r.ReadInt64();
                default: throw new InvalidDataException();
            }
        }

        /// <summary>
        /// DOS packing uses 7 bits for years since 1980, then month, day, hour, minute, and seconds
        /// halved. An impossible value, such as month 0, gives MinValue, which List prints as empty
        /// and Process does not apply to files.
        /// </summary>
        static DateTime DosTime(uint v)
        {
            try
            {
                return new DateTime((int)(v >> 25) + 1980, (int)(v >> 21) & 15, (int)(v >> 16) & 31,
                                    (int)(v >> 11) & 31, (int)(v >> 5) & 63, (int)(v & 31) * 2);
            }
            catch { return DateTime.MinValue; }
        }

        /// <summary>
        /// For example, "/dir/a.txt" becomes "dir\a.txt".
        /// </summary>
        static string Normalize(string p) { return p.Replace('/', '\\').Trim('\\'); }

        /// <summary>
        /// Exit code 2 with the same message 7z prints when it cannot open a file, so callers
        /// handle both in the same way.
        /// </summary>
        static SevenZipResult CannotOpen() { return new SevenZipResult { ExitCode = 2, StdErr = "ERROR: Cannot open the file as archive" }; }

        // ── 목록 (7z l -slt 모양)
        public static SevenZipResult List(string path)
        {
            Archive a;
            // Any read failure, including a truncated header, gives the CannotOpen result.
            try { using (var fs = File.OpenRead(path)) a = Read(fs); }
            catch { return CannotOpen(); }
            var sb = new StringBuilder();
            sb.Append("Path = ").Append(path).Append("\nType = ").Append(a.Type)
              .Append("\nPhysical Size = ").Append(new FileInfo(path).Length).Append('\n');
            // Line breaks are flattened because the listing holds one "key = value" per line.
            if (a.Comment.Length > 0) sb.Append("Comment = ").Append(a.Comment.Replace("\r", "").Replace('\n', ' ')).Append('\n');
            sb.Append("\n----------\n");
            foreach (var it in a.Items)
            {
                // Only the first block's method is shown.
                string method = it.Blocks.Count > 0 ? MethodName(it.Blocks[0].Method) : "";
                // A cipher number outside 0–6 leaves the method unchanged, although Encrypted
                // still shows "+".
                if (it.Cipher >= 0 && it.Cipher < CipherNames.Length) method = (CipherNames[it.Cipher] + " " + method).Trim();
                sb.Append("Path = ").Append(it.Path)
                  .Append("\nFolder = ").Append(it.IsDir ? "+" : "-")
                  .Append("\nSize = ").Append(it.Size)
                  .Append("\nPacked Size = ").Append(it.Blocks.Sum(b => b.Packed))
                  .Append("\nModified = ").Append(it.Modified == DateTime.MinValue ? "" : it.Modified.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture))
                  .Append("\nCRC = ").Append(it.Blocks.Count == 1 ? it.Blocks[0].Crc.ToString("X8") : "")
                  .Append("\nEncrypted = ").Append(it.Cipher >= 0 ? "+" : "-")
                  .Append("\nMethod = ").Append(method).Append("\n\n");
            }
            return new SevenZipResult { StdOut = sb.ToString() };
        }

        // ── 풀기 / 검사
        public static SevenZipResult Extract(string archive, string dest, string password, IList<string> items, string overwrite,
                                             Action<int, string> progress, Func<bool> cancelled)
        {
            return Process(archive, dest, password, items, overwrite, progress, cancelled);
        }

        public static SevenZipResult Test(string archive, string password, IList<string> items, Action<int, string> progress, Func<bool> cancelled)
        {
            return Process(archive, null, password, items, null, progress, cancelled);
        }

        // dest 가 null 이면 검사만 한다.
        static SevenZipResult Process(string archive, string dest, string password, IList<string> items, string overwrite,
                                      Action<int, string> progress, Func<bool> cancelled)
        {
            var res = new SevenZipResult();
            var err = new StringBuilder();
            try
            {
                using (var fs = File.OpenRead(archive))
                {
                    Archive a;
                    try { a = Read(fs); }
                    catch { return CannotOpen(); }
                    // Requested paths are normalized the same way as item paths, so '/' and outer
                    // backslashes match.
                    var wanted = (items ?? new string[0]).Select(Normalize).ToList();
                    // An item matches a request that is its exact path or one of its folders. For
                    // example, "docs" selects "docs" and "docs\a.txt" but not "docs2\b".
                    var sel = a.Items.Where(it => wanted.Count == 0 || wanted.Any(w =>
                        string.Equals(it.Path, w, StringComparison.OrdinalIgnoreCase)
                        || it.Path.StartsWith(w + "\\", StringComparison.OrdinalIgnoreCase))).ToList();
                    // Math.Max keeps the divisor at 1 or more when every selected item has size 0.
                    long total = Math.Max(1, sel.Sum(it => it.Size)), done = 0;
                    foreach (var it in sel)
                    {
                        if (progress != null) progress((int)(done * 100 / total), it.Path);
                        // 7-Zip 처럼 ".." 는 버리고 드라이브의 ':' 는 '_' 로 바꿔 dest 안에만 쓴다.
                        string target = dest == null ? null : Path.Combine(dest, string.Join(Path.DirectorySeparatorChar.ToString(),
                            it.Path.Replace(':', '_').Split('\\').Where(s => s != ".." && s != ".")));
                        // In the target built above, for example, "C:\..\x" becomes "C_\x" under
                        // dest, since ':' is replaced and ".." is dropped. Folders are only
                        // created and get no time stamp.
                        if (it.IsDir)
                        {
                            if (target != null) Directory.CreateDirectory(target);
                            continue;
                        }
                        // A skipped file's size is still counted as done, so the progress still
                        // reaches 100.
                        if (target != null && (target = Target(target, overwrite)) == null) { done += it.Size; continue; }
                        // Parent folders are created here because a folder entry may be missing or
                        // may come after its files.
                        if (target != null) Directory.CreateDirectory(Path.GetDirectoryName(target));
                        // The callback checks for cancellation after each chunk. The exception it
                        // throws ends the whole loop and is caught below as Cancelled.
                        string problem = Decode(fs, a, it, password, target, n =>
                        {
                            if (cancelled != null && cancelled()) throw new OperationCanceledException();
                            done += n;
                            if (progress != null) progress((int)(done * 100 / total), it.Path);
                        });
                        // Per-file problems are collected, and the loop goes on to the next file.
                        if (problem != null) err.Append("ERROR: ").Append(problem).Append(" : ").Append(it.Path).Append('\n');
                        else if (target != null && it.Modified != DateTime.MinValue) File.SetLastWriteTime(target, it.Modified);
                    }
                }
            }
            catch (OperationCanceledException) { res.Cancelled = true; }
            catch (Exception e) { err.Append("ERROR: ").Append(e.Message).Append('\n'); }
            res.StdErr = err.ToString();
            // Any error text gives exit 2. A cancel with no errors keeps 0 and sets Cancelled.
            res.ExitCode = err.Length > 0 ? 2 : 0;
            return res;
        }

        // 7-Zip 의 -aoa / -aos / -aou 처럼
        static string Target(string path, string overwrite)
        {
            // "overwrite" replaces the file, "skip" skips it, and any other value, including null,
            // renames it. For example, if "a.txt" exists, the target becomes "a_1.txt", or
            // "a_2.txt" if that exists too.
            if (!File.Exists(path) || overwrite == "overwrite") return path;
            if (overwrite == "skip") return null;
            string dir = Path.GetDirectoryName(path), name = Path.GetFileNameWithoutExtension(path), ext = Path.GetExtension(path);
            for (int i = 1; ; i++)
            {
                string p = Path.Combine(dir, name + "_" + i + ext);
                if (!File.Exists(p)) return p;
            }
        }

        // 한 파일을 풀어 target 에 쓴다 (null 이면 버린다). 문제가 없으면 null, 있으면 7-Zip 식 오류 이름.
        static string Decode(Stream fs, Archive a, Item it, string password, string target, Action<int> advanced)
        {
            // Solid archives, methods other than 0, 1, 2 and 4, and cipher numbers above 2 (the
            // LEA ones) are refused before anything is read.
            if (a.Solid || it.Blocks.Any(b => b.Method != 0 && b.Method != 1 && b.Method != 2 && b.Method != 4)
                || (it.Cipher > 2)) return "Unsupported Method";
            // authentic stays true when there is no cipher or the cipher is ZipCrypto.
            Func<bool> authentic = () => true;
            Action<byte[], int, int> decrypt = null;
            if (it.Cipher >= 0)
            {
                // ALZ passwords are encoded as CP949 and EGG passwords as UTF-8, and a null
                // password becomes empty.
                byte[] pw = (it.Alz ? Cp949 : Encoding.UTF8).GetBytes(password ?? "");
                if (it.Cipher == 0)
                {
                    var z = new ZipCrypto(pw);
                    var head = it.CipherData.Take(12).ToArray();
                    // Decrypting the 12-byte header advances z's key state, and the same z then
                    // decrypts the data, so this call must come first.
                    z.Decrypt(head, 0, 12);
                    if (head[11] != it.Check) return "Wrong password";
                    decrypt = z.Decrypt;
                }
                else
                {
                    // AES-128 uses k 16 and an 8-byte salt, and AES-256 uses k 32 and a 16-byte
                    // salt.
                    int k = it.Cipher == 1 ? 16 : 32, saltLen = k / 2;
                    byte[] salt = it.CipherData.Take(saltLen).ToArray();
                    byte[] keys;
                    // PBKDF2 with 1000 iterations yields 2k+2 bytes: the AES key, the HMAC key,
                    // and 2 verifier bytes. For example, AES-256 yields 66 bytes, and bytes 64–65
                    // are compared with CipherData[16] and [17].
                    using (var kdf = new Rfc2898DeriveBytes(pw, salt, 1000)) keys = kdf.GetBytes(2 * k + 2);
                    if (keys[2 * k] != it.CipherData[saltLen] || keys[2 * k + 1] != it.CipherData[saltLen + 1]) return "Wrong password";
                    var aes = new AesCtr(keys.Take(k).ToArray(), keys.Skip(k).Take(k).ToArray());
                    // The 10 bytes after the salt and verifier are the expected authentication
                    // code.
                    byte[] code = it.CipherData.Skip(saltLen + 2).Take(10).ToArray();
                    decrypt = aes.Decrypt;
                    // This is checked only after all the data has been read, because the HMAC
                    // covers the whole ciphertext.
                    authentic = () => aes.Code().SequenceEqual(code);
                }
            }
            bool crcOk = true;
            var buf = new byte[65536];
            // Stream.Null discards the output when the archive is only being tested.
            using (Stream output = target == null ? Stream.Null : new FileStream(target, FileMode.Create))
            {
                foreach (var b in it.Blocks)
                {
                    fs.Position = b.Offset;
                    // A new Part is made for each block, but the decrypt delegate and its cipher
                    // state carry over from one block to the next.
                    var part = new Part(fs, b.Packed, decrypt);
                    var crc = new Crc32();
                    try
                    {
                        using (Stream data = Decompressor(b, part))
                        for (long left = b.Size; left > 0; )
                        {
                            int n = data.Read(buf, 0, (int)Math.Min(buf.Length, left));
                            // A stream that ends before Size bytes have been read counts as a Data
                            // Error.
                            if (n <= 0) return "Data Error";
                            crc.Update(buf, n);
                            output.Write(buf, 0, n);
                            left -= n;
                            advanced(n);
                        }
                    }
                    catch (Exception e) when (!(e is OperationCanceledException))
                    {
                        // Decompressor failures, for example from corrupt data or a wrong key,
                        // become Data Error. Cancellation passes through to Process.
                        return "Data Error";
                    }
                    while (part.Read(buf, 0, buf.Length) > 0) { }          // 인증 코드는 암호문 전체로 계산한다
                    // A CRC mismatch does not stop the loop, and the remaining blocks are still
                    // written.
                    if (crc.Value != b.Crc) crcOk = false;
                }
            }
            // A wrong AES code is also reported as CRC Failed.
            return crcOk && authentic() ? null : "CRC Failed";
        }

        static Stream Decompressor(Block b, Stream part)
        {
            // Method 0, which is stored data, falls to the default case and is read straight from
            // part.
            switch (b.Method)
            {
                // leaveOpen is true, so disposing the DeflateStream leaves part readable for the
                // drain loop.
                case 1: return new DeflateStream(part, CompressionMode.Decompress, true);
                case 2: return new BZip2Stream(part, SharpCompress.Compressors.CompressionMode.Decompress, false);
                case 4:
                    // 2 바이트 버전, 2 바이트 속성 길이, 속성, 그 뒤 LZMA1 데이터 (끝 표시 없음)
                    var r = new BinaryReader(part);
                    r.ReadUInt16();
                    int propLen = r.ReadUInt16();
                    // The packed length left is Packed minus the 4 header bytes and the
                    // properties, and the output length is Size because there is no end marker.
                    // For example, Packed 1000 with propLen 5 gives 991.
                    return new LzmaStream(r.ReadBytes(propLen), part, b.Packed - 4 - propLen, b.Size);
                default: return part;
            }
        }

        /// <summary>압축 파일의 한 구간을 읽으며 (필요하면) 복호화한다.</summary>
        class Part : Stream
        {
            readonly Stream src;
            readonly Action<byte[], int, int> decrypt;
            /// <summary>
            /// The packed bytes this block may still read. Once left is 0, Read returns 0, which
            /// ends the stream.
            /// </summary>
            long left;

            public Part(Stream src, long length, Action<byte[], int, int> decrypt) { this.src = src; left = length; this.decrypt = decrypt; }

            public override int Read(byte[] buffer, int offset, int count)
            {
                // count is capped at left. For example, with left 100, a 65536-byte request reads
                // at most 100 bytes.
                int n = src.Read(buffer, offset, (int)Math.Min(count, left));
                left -= n;
                // Decryption runs in place and only over the bytes actually read.
                if (decrypt != null && n > 0) decrypt(buffer, offset, n);
                return n;
            }
            public override bool CanRead { get { return true; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return false; } }
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
            public override void Flush() { }
            public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
            public override void SetLength(long value) { throw new NotSupportedException(); }
            public override void Write(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
        }

        /// <summary>PKWARE 전통 암호 (ZipCrypto).</summary>
        class ZipCrypto
        {
            /// <summary>
            /// The CRC-32 table for the reflected polynomial 0xEDB88320, which Step uses to update
            /// a key by one byte.
            /// </summary>
            static readonly uint[] table = Enumerable.Range(0, 256).Select(i =>
            {
                uint c = (uint)i;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                return c;
            }).ToArray();
            /// <summary>
            /// The fixed starting keys, which the constructor then mixes with each password byte.
            /// </summary>
            uint k0 = 0x12345678, k1 = 0x23456789, k2 = 0x34567890;

            public ZipCrypto(byte[] password) { foreach (byte b in password) Update(b); }

            static uint Step(uint k, byte b) { return table[(k ^ b) & 0xFF] ^ (k >> 8); }

            void Update(byte b)
            {
                k0 = Step(k0, b);
                // The arithmetic wraps modulo 2^32 in the default unchecked context.
                k1 = (k1 + (k0 & 0xFF)) * 134775813 + 1;
                k2 = Step(k2, (byte)(k1 >> 24));
            }

            public void Decrypt(byte[] buf, int off, int n)
            {
                for (int i = off; i < off + n; i++)
                {
                    uint t = (k2 | 2) & 0xFFFF;
                    buf[i] ^= (byte)((t * (t ^ 1)) >> 8);
                    // The key update uses the plaintext byte after the XOR, so bytes must be
                    // decrypted in stream order and only once.
                    Update(buf[i]);
                }
            }
        }

        /// <summary>EGG 의 AES-CTR (리틀 엔디언 카운터, 1 부터) + HMAC-SHA1 인증 코드.</summary>
        class AesCtr
        {
            readonly ICryptoTransform aes;
            readonly HMACSHA1 mac;
            /// <summary>
            /// The counter starts at zero and is incremented before it is first used, so the first
            /// block uses counter 1. Setting used to 16 forces a new keystream block on the first
            /// byte.
            /// </summary>
            readonly byte[] counter = new byte[16], stream = new byte[16];
            int used = 16;

            public AesCtr(byte[] key, byte[] macKey)
            {
                var alg = Aes.Create();
                alg.Mode = CipherMode.ECB;
                alg.Padding = PaddingMode.None;
                aes = alg.CreateEncryptor(key, null);
                mac = new HMACSHA1(macKey);
            }

            public void Decrypt(byte[] buf, int off, int n)
            {
                // The MAC is fed the ciphertext before it is decrypted in place.
                mac.TransformBlock(buf, off, n, null, 0);
                for (int i = off; i < off + n; i++)
                {
                    if (used == 16)
                    {
                        // This is a little-endian increment with carry. For example, counter[0]
                        // 0xFF becomes 0 and adds one to counter[1].
                        for (int j = 0; j < 16 && ++counter[j] == 0; j++) { }
                        aes.TransformBlock(counter, 0, 16, stream, 0);
                        used = 0;
                    }
                    buf[i] ^= stream[used++];
                }
            }

            public byte[] Code()
            {
                // Finalizes the HMAC, so Code belongs after all data has passed through Decrypt.
                // Only the first 10 bytes are compared.
                mac.TransformFinalBlock(new byte[0], 0, 0);
                return mac.Hash.Take(10).ToArray();
            }
        }
    }
}
