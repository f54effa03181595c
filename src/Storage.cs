/*
 * Persists the store as JSON and turns an exported game array into validated Game objects. Load
 * reads the schema number before typed deserialization and normalizes the result. For an older
 * schema it stamps the current version and calls Save, which sees MigratedFrom and copies the
 * untouched file to a backup before writing. Every write goes to a temp file that then replaces or
 * becomes the target.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace ObvoRia
{
    public static class Storage
    {
        /// <summary>
        /// This one serializer is shared by reading and writing, so the 16 MiB MaxJsonLength bounds
        /// both directions.
        /// </summary>
        public static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 };

        // Read and validate the whole store, upgrading an older schema to the
        // current one and saving it back.
        public static StoreData Load(string file)
        {
            if (!File.Exists(file))
            {
                return new StoreData();
            }
            string text = File.ReadAllText(file, Encoding.UTF8);
            Dictionary<string, object> raw = Json.DeserializeObject(text) as Dictionary<string, object>;
            if (raw == null)
            {
                throw new InvalidDataException("โครงสร้างข้อมูลไม่ถูกต้อง");
            }
            // A file without SchemaVersion, or with a null value, counts as schema 1.
            int schema = 1;
            object rawSchema;
            if (raw.TryGetValue("SchemaVersion", out rawSchema) && rawSchema != null)
            {
                schema = Convert.ToInt32(rawSchema, CultureInfo.InvariantCulture);
            }
            // Newer schemas are refused before typed deserialization, so fields this version does
            // not know are never dropped by a later save.
            if (schema > StoreData.CurrentSchema)
            {
                throw new InvalidDataException(
                  "ไฟล์ข้อมูลมาจาก ObvoRia Store เวอร์ชันใหม่กว่า (schema " + schema
                  + ") จึงไม่เปิดเพื่อป้องกันข้อมูลเสียหาย");
            }
            StoreData d = Json.Deserialize<StoreData>(text);
            // Games and Cart must be present. Accounts may be missing because Normalize rebuilds
            // it.
            if (d == null || d.Games == null || d.Cart == null)
            {
                throw new InvalidDataException("โครงสร้างข้อมูลไม่ถูกต้อง");
            }
            d.Normalize();
            if (schema < StoreData.CurrentSchema)
            {
                d.SchemaVersion = StoreData.CurrentSchema;
                d.MigratedFrom = schema;
                // If the write-back fails, the file stays as it was. The returned data is still
                // migrated in memory, so the next successful Save makes the backup then.
                try { Save(file, d); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            return d;
        }

        // Preserve an existing older backup; never overwrite the only recovery
        // copy produced by a v1 -> v2 upgrade.
        public static string BackupPath(string file, int version)
        {
            string dir = Path.GetDirectoryName(Path.GetFullPath(file));
            string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
            string candidate = Path.Combine(dir,
              Path.GetFileNameWithoutExtension(file) + ".v" + version + "-backup-" + stamp + ".json");
            // Names follow the pattern name.v1-backup-stamp.json. If that name is taken, -2, -3
            // and so on are appended until a free name is found.
            for (int suffix = 2; File.Exists(candidate); suffix++)
            {
                candidate = Path.Combine(dir,
                  Path.GetFileNameWithoutExtension(file) + ".v" + version + "-backup-" + stamp
                  + "-" + suffix + ".json");
            }
            return candidate;
        }

        // Save through a sibling temp file: a crash or disk error can never
        // leave the active library half-written.
        public static void Save(string file, StoreData d)
        {
            // Only the first save after a migration copies the original. Setting MigrationBackup
            // stops later saves from copying again, and Copy with overwrite false throws rather
            // than replace a file.
            if (d.MigratedFrom > 0 && d.MigrationBackup == null && File.Exists(file))
            {
                string backup = BackupPath(file, d.MigratedFrom);
                File.Copy(file, backup, false);
                d.MigrationBackup = backup;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            string tmp = file + ".tmp";
            File.WriteAllText(tmp, Json.Serialize(d), new UTF8Encoding(false));
            if (File.Exists(file))
            {
                // The temp file takes the place of the target, and the previous content is kept as
                // file.bak.
                File.Replace(tmp, file, file + ".bak");
            }
            else
            {
                File.Move(tmp, file);
            }
        }

        // Import and validate a whole JSON array before the UI commits
        // anything: missing titles or negative prices stop the import.
        public static List<Game> Import(string file)
        {
            List<Game> list = Json.Deserialize<List<Game>>(File.ReadAllText(file, Encoding.UTF8));
            if (list == null)
            {
                throw new InvalidDataException("ไฟล์ต้องเป็น JSON array ของรายการเกม");
            }
            HashSet<string> seen = new HashSet<string>();
            foreach (Game g in list)
            {
                // One bad entry aborts the whole import, so the caller gets every game or an
                // exception.
                if (g == null || string.IsNullOrWhiteSpace(g.Title) || g.Price < 0)
                {
                    throw new InvalidDataException("ทุกเกมต้องมีชื่อ และราคาต้องไม่น้อยกว่า 0");
                }
                // Blank or repeated ids get a fresh Guid. For example, with two entries whose id
                // is "a", the first keeps "a" and the second gets a new id.
                if (string.IsNullOrWhiteSpace(g.Id) || !seen.Add(g.Id))
                {
                    g.Id = Guid.NewGuid().ToString("N");
                    seen.Add(g.Id);
                }
                g.Cover = Resolve(g.Cover, file);
                g.Banner = Resolve(g.Banner, file);
                g.Executable = Resolve(g.Executable, file);
            }
            return list;
        }

        // relative paths travel with the export file
        private static string Resolve(string p, string file)
        {
            // Blank becomes an empty string and rooted paths pass through. A relative path is made
            // absolute from the import file's folder: covers/x.png next to C:\exp\list.json
            // becomes C:\exp\covers\x.png.
            if (string.IsNullOrWhiteSpace(p))
            {
                return "";
            }
            if (!Path.IsPathRooted(p))
            {
                return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file), p));
            }
            return p;
        }
    }
}
