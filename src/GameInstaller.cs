/*
 * Installs a game from a zip package into a per-game folder under "Games" inside baseDir and
 * records what was installed in a JSON marker file. Install is the main path. FolderName, via
 * RelativeGamesPath, picks the folder from the game's current executable path. ExtractSafe unpacks
 * into a ".installing" sibling, the release's exe is checked, the marker is written, and the
 * folders are swapped through ".previous". ReadMarker finds that same folder to read the marker
 * back, and ZipFolder packs a folder while leaving the marker out. The two Sha256 methods return
 * lowercase hex digests in the same format.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;

namespace ObvoRia
{
    /// <summary>
    /// ติดตั้งเกมลง &lt;app folder&gt;\Games\&lt;ชื่อโฟลเดอร์&gt;\
    /// </summary>
    public static class GameInstaller
    {
        /// <summary>
        /// This one name links WriteMarker, ReadMarker and the exclusion in ZipFolder, where it is
        /// compared ignoring case.
        /// </summary>
        public const string MarkerFile = ".obvoria-install.json";

        /// <summary>
        /// Returns 64 lowercase hex characters; "x2" pads each byte to two digits, so byte 10
        /// becomes "0a".
        /// </summary>
        public static string Sha256Bytes(byte[] data)
        {
            using (var s = SHA256.Create())
                return string.Concat(s.ComputeHash(data).Select(b => b.ToString("x2", CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Hashes in 1 MiB blocks so memory use stays fixed for any file size; the output matches
        /// Sha256Bytes, so the two can be compared as strings.
        /// </summary>
        public static string Sha256File(string file, CancellationToken ct)
        {
            using (var s = SHA256.Create())
            using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                var buf = new byte[1024 * 1024];
                int n;
                while ((n = fs.Read(buf, 0, buf.Length)) > 0)
                {
                    // Cancellation is checked once per block, so at most one more block is hashed
                    // after a cancel request.
                    ct.ThrowIfCancellationRequested();
                    s.TransformBlock(buf, 0, n, null, 0);
                }
                // The empty final block closes the hash; s.Hash is only available after it.
                s.TransformFinalBlock(buf, 0, 0);
                return string.Concat(s.Hash.Select(b => b.ToString("x2", CultureInfo.InvariantCulture)));
            }
        }

        /// <summary>
        /// path แบบ "Games/…" ของเกมที่ไฟล์ .exe อยู่ในโฟลเดอร์ Games — ไม่ใช่ → null
        /// </summary>
        public static string RelativeGamesPath(string baseDir, Game g)
        {
            // A null game and a blank executable both become "" and give null.
            var exe = g == null ? "" : (g.Executable ?? "").Trim();
            if (exe == "") return null;
            try
            {
                // Relative paths resolve against baseDir, and GetFullPath collapses "..", so
                // "Games/../x.exe" lands outside Games and gives null.
                var full = Path.GetFullPath(Path.IsPathRooted(exe) ? exe : Path.Combine(baseDir, exe));
                // The trailing separator stops a sibling such as "Games2" from matching. Example:
                // exe "Games\Foo\bin\foo.exe" gives "Games/Foo/bin/foo.exe".
                var prefix = Path.GetFullPath(Path.Combine(baseDir, "Games")).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                return full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                    ? "Games/" + full.Substring(prefix.Length).Replace('\\', '/')
                    : null;
            }
            catch (ArgumentException) { return null; }
            catch (NotSupportedException) { return null; }
        }

        /// <summary>
        /// Takes the first folder under Games so an update reuses the existing install.
        /// "Games/Foo/bin/foo.exe" gives "Foo". For "Games/foo.exe" there is no slash in inner, sep
        /// is -1, and gameId is used.
        /// </summary>
        public static string FolderName(string baseDir, Game g, string gameId)
        {
            var rel = RelativeGamesPath(baseDir, g);
            if (rel != null)
            {
                var inner = rel.Substring("Games/".Length);
                var sep = inner.IndexOf('/');
                if (sep > 0) return inner.Substring(0, sep);
            }
            return gameId;
        }

        public static InstallMarker ReadMarker(string baseDir, Game g)
        {
            try
            {
                // Every failure inside the try, including I/O errors and bad JSON, gives null, so
                // callers treat an unreadable marker as no install.
                if (g == null || string.IsNullOrWhiteSpace(g.Executable)) return null;
                string dir;
                // Executables under Games use the install root (where Install writes the marker),
                // not the exe's own subfolder; other executables look beside the exe.
                if (RelativeGamesPath(baseDir, g) != null)
                    dir = Path.Combine(baseDir, "Games", FolderName(baseDir, g, g.Id));
                else
                {
                    var exe0 = g.Executable.Trim();
                    dir = Path.GetDirectoryName(Path.GetFullPath(Path.IsPathRooted(exe0) ? exe0 : Path.Combine(baseDir, exe0)));
                }
                var file = Path.Combine(dir, MarkerFile);
                if (!File.Exists(file)) return null;
                var m = Storage.Json.Deserialize<InstallMarker>(File.ReadAllText(file, System.Text.Encoding.UTF8));
                // A marker belonging to another game id counts as no marker.
                return m != null && m.GameId == g.Id ? m : null;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Overwrites any existing marker, as UTF-8 without a BOM; InstalledAt is local time in
        /// round-trip "o" format.
        /// </summary>
        public static void WriteMarker(string folder, ReleaseInfo r)
        {
            File.WriteAllText(Path.Combine(folder, MarkerFile), Storage.Json.Serialize(new InstallMarker
            {
                GameId = r.GameId, Version = r.Version, Sha256 = r.Sha256, InstalledAt = DateTime.Now.ToString("o")
            }), new System.Text.UTF8Encoding(false));
        }

        /// <summary>แตก zip ลงโฟลเดอร์ — กันรายการที่มีพาธออกนอกโฟลเดอร์ปลายทาง</summary>
        public static void ExtractSafe(string zipFile, string dest, CancellationToken ct)
        {
            // root ends with a separator so the StartsWith check below cannot accept a sibling
            // folder that shares the prefix.
            var root = Path.GetFullPath(dest).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(root);
            using (var zip = ZipFile.OpenRead(zipFile))
            {
                foreach (var entry in zip.Entries)
                {
                    ct.ThrowIfCancellationRequested();
                    var rel = entry.FullName.Replace('\\', '/');
                    // Rejects absolute entries and any colon, which covers drive letters such as
                    // "C:".
                    if (rel.StartsWith("/") || rel.Contains(":"))
                        throw new InvalidDataException("แพ็กเกจเกมมีพาธไม่ปลอดภัย: " + entry.FullName);
                    var target = Path.GetFullPath(Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar)));
                    // After GetFullPath resolves "..", an entry such as "../x" falls outside root
                    // and throws before it is written; entries already extracted stay on disk.
                    if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("แพ็กเกจเกมมีพาธไม่ปลอดภัย: " + entry.FullName);
                    // Names ending in "/" are directory entries with no data.
                    if (rel.EndsWith("/")) { Directory.CreateDirectory(target); continue; }
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    // Overwrite is on, so a duplicated entry name keeps the last copy.
                    entry.ExtractToFile(target, true);
                }
            }
        }

        /// <summary>ติดตั้ง: แตกใน .installing → สลับแบบปลอดภัย → เขียน marker. คืน path exe แบบสัมพัทธ์ "Games/…"</summary>
        public static string Install(string baseDir, Game g, ReleaseInfo r, string zipFile, CancellationToken ct)
        {
            // path .exe ของ "เวอร์ชันนี้"
            var execRel = r.ExePath.Replace('\\', '/');
            // Checked before any disk work; any "..", even inside a file name, is rejected.
            if (execRel.Contains("..") || execRel.StartsWith("/"))
                throw new InvalidDataException("ข้อมูลไฟล์ .exe ของเวอร์ชันนี้ไม่ปลอดภัย");
            // r.GameId is the fallback when the game's current exe is not under Games.
            var folderName = FolderName(baseDir, g, r.GameId);
            var gamesRoot = Path.Combine(baseDir, "Games");
            Directory.CreateDirectory(gamesRoot);
            var installDir = Path.Combine(gamesRoot, folderName);
            var staging = installDir + ".installing";
            var previous = installDir + ".previous";

            // A staging folder left by an interrupted run is cleared so extraction starts empty.
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
            try { ExtractSafe(zipFile, staging, ct); }
            catch { try { if (Directory.Exists(staging)) Directory.Delete(staging, true); } catch (IOException) { } throw; }

            // The release's exe must be in the package, or the returned path would point at
            // nothing.
            if (!File.Exists(Path.Combine(staging, execRel.Replace('/', Path.DirectorySeparatorChar))))
            {
                Directory.Delete(staging, true);
                throw new InvalidDataException("ไม่พบไฟล์ " + r.ExePath + " ในแพ็กเกจเกม");
            }

            // Written into staging so the marker moves in together with the files.
            WriteMarker(staging, r);

            // สลับ: เดิม→.previous แล้วค่อยย้าย staging เข้า installDir (ถ้าย้ายต่อพลาด — คืนของเดิม)
            var movedPrevious = false;
            // The old install moves aside before staging moves in. If the second move fails,
            // installDir is missing and the handlers move previous back. After success .previous
            // stays until the next Install deletes it.
            try
            {
                if (Directory.Exists(installDir))
                {
                    if (Directory.Exists(previous)) Directory.Delete(previous, true);
                    Directory.Move(installDir, previous);
                    movedPrevious = true;
                }
                Directory.Move(staging, installDir);
            }
            catch (IOException ex)
            {
                // ไม่งั้นจะทิ้งเกมเดิม/staging ไว้ แล้วการอัปเดตครั้งต่อไปพัง — ลองคืนของเดิม
                if (movedPrevious && !Directory.Exists(installDir) && Directory.Exists(previous))
                    Directory.Move(previous, installDir);
                // Both handlers rethrow as IOException so callers handle one type; staging left
                // behind is cleared by the next Install.
                throw new IOException("ติดตั้งไม่สำเร็จ ปิดเกมนี้ (และโปรแกรมที่เปิดไฟล์ในโฟลเดอร์เกม) แล้วลองใหม่: " + ex.Message);
            }
            catch (UnauthorizedAccessException ex)
            {
                if (movedPrevious && !Directory.Exists(installDir) && Directory.Exists(previous))
                    Directory.Move(previous, installDir);
                throw new IOException("ติดตั้งไม่สำเร็จ ปิดเกมนี้แล้วลองใหม่: " + ex.Message);
            }

            // With folder "Foo" and ExePath "bin\foo.exe" this gives "Games/Foo/bin/foo.exe", the
            // shape FolderName reads back as "Foo" on the next update.
            return "Games/" + folderName + "/" + execRel;
        }

        /// <summary>บีบอัดทั้งโฟลเดอร์เกม — ข้าม marker เพราะ install ใหม่เขียนเอง</summary>
        public static void ZipFolder(string folder, string zipFile, Action<TransferProgress> progress, CancellationToken ct)
        {
            var root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // The file list and total size are collected before writing so Total is known from the
            // first progress report.
            var files = Directory.GetFiles(root, "*", SearchOption.AllDirectories)
                .Where(f => !Path.GetFileName(f).Equals(MarkerFile, StringComparison.OrdinalIgnoreCase)).ToList();
            long total = files.Sum(f => new FileInfo(f).Length), done = 0;
            // An existing zip is removed so the archive is created new.
            if (File.Exists(zipFile)) File.Delete(zipFile);
            using (var zip = ZipFile.Open(zipFile, ZipArchiveMode.Create))
            {
                foreach (var f in files)
                {
                    ct.ThrowIfCancellationRequested();
                    // Entry names are relative to root and use forward slashes, the form
                    // ExtractSafe checks.
                    var rel = f.Substring(root.Length).Replace('\\', '/');
                    zip.CreateEntryFromFile(f, rel, CompressionLevel.Optimal);
                    // Progress counts source bytes, not compressed bytes, and is reported after
                    // each file.
                    done += new FileInfo(f).Length;
                    if (progress != null) progress(new TransferProgress { Phase = "กำลังบีบอัดไฟล์เกม", Done = done, Total = total });
                }
            }
        }
    }
}
