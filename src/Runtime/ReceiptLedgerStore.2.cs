using System;
using System.Text;
using System.IO;
using RoguelikeUnlimitedLevelProgression.Core;

namespace RoguelikeUnlimitedLevelProgression.Runtime
{
    // Gravação atômica: grava em arquivo irmão temporário e troca com File.Replace, que
    // preserva a versão anterior no .bak.
    // Carga: ausência e corrupção são status distintos.
    public sealed class ReceiptLedgerStore
    {
        /// <summary>
        /// Root folder for every ledger file; not created until the first Save.
        /// </summary>
        private readonly string _dir;

        public ReceiptLedgerStore(string directory)
        {
            if (string.IsNullOrEmpty(directory)) throw new ArgumentNullException("directory");
            _dir = directory;
        }

        public string Directory { get { return _dir; } }

        public string PathFor(string characterGuid)
        {
            return System.IO.Path.Combine(_dir, SafeName(characterGuid) + ".json");
        }
        public string BackupPathFor(string characterGuid)
        {
            return System.IO.Path.Combine(_dir, SafeName(characterGuid) + ".json.bak");
        }

        /// <summary>
        /// Keeps only ASCII letters, digits, '-' and '_' and turns every other char into '_', so a
        /// guid can't leave the folder. Different guids can map to the same file, e.g. "a.b" and
        /// "a/b" both become "a_b".
        /// </summary>
        public static string SafeName(string guid)
        {
            // Null or empty guids all share the file "unknown.json".
            if (string.IsNullOrEmpty(guid)) return "unknown";
            var sb = new StringBuilder(guid.Length);
            foreach (char c in guid)
                sb.Append(((c >= '0' && c <= '9') || (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || c == '-' || c == '_') ? c : '_');
            return sb.ToString();
        }

        public LedgerLoadStatus Load(string characterGuid, string expectedPresetGuid,
                                     out LedgerDocument doc, out string error)
        {
            doc = null; error = null;
            string path = PathFor(characterGuid);
            // A missing file is reported as Missing, not Corrupted, so the caller can start a new
            // record instead of treating it as damage.
            if (!System.IO.File.Exists(path)) return LedgerLoadStatus.Missing;

            string json;
            try { json = System.IO.File.ReadAllText(path, Encoding.UTF8); }
            catch (Exception ex) { error = "leitura falhou: " + ex.Message; return LedgerLoadStatus.Corrupted; }

            // UnsupportedSchema is checked before the general failure branch, so a newer schema is
            // never reported as corruption.
            var status = LedgerDocument.Parse(json, out doc, out error);
            if (status == LedgerParseStatus.UnsupportedSchema) return LedgerLoadStatus.UnsupportedSchema;
            // doc is set to null on every failure, so callers never see a half-parsed document.
            if (status != LedgerParseStatus.Ok) { if (string.IsNullOrEmpty(error)) error = "ledger corrompido"; doc = null; return LedgerLoadStatus.Corrupted; }

            // The identity check runs only when both sides are non-empty; an empty preset on
            // either side is accepted as a match.
            if (!string.IsNullOrEmpty(expectedPresetGuid) && !string.IsNullOrEmpty(doc.PresetGuid)
                && !string.Equals(doc.PresetGuid, expectedPresetGuid, StringComparison.OrdinalIgnoreCase))
            { error = "preset_guid divergente: ledger=" + doc.PresetGuid + " esperado=" + expectedPresetGuid; doc = null; return LedgerLoadStatus.IdentityMismatch; }
            // The file name comes from SafeName, so a different guid can share this file; this
            // comparison rejects a record that belongs to another character.
            if (!string.IsNullOrEmpty(characterGuid) && !string.IsNullOrEmpty(doc.CharacterGuid)
                && !string.Equals(doc.CharacterGuid, characterGuid, StringComparison.OrdinalIgnoreCase))
            { error = "character_guid divergente"; doc = null; return LedgerLoadStatus.IdentityMismatch; }

            return LedgerLoadStatus.Ok;
        }

        // Atômica: o destino só muda após o ledger novo estar gravado em disco. Qualquer
        // falha lança LedgerWriteException.
        public void Save(LedgerDocument doc)
        {
            if (doc == null) throw new ArgumentNullException("doc");
            string path = PathFor(doc.CharacterGuid);
            // The temp file sits in the same folder as the target, which File.Replace and
            // File.Move need to swap it in.
            string tmp = path + ".tmp";
            string json = doc.Serialize();
            try
            {
                System.IO.Directory.CreateDirectory(_dir);
                System.IO.File.WriteAllText(tmp, json, new UTF8Encoding(false));
                // The old file becomes the .bak backup only when a target already exists; the
                // first save has no backup.
                if (System.IO.File.Exists(path)) System.IO.File.Replace(tmp, path, BackupPathFor(doc.CharacterGuid), true); // ignoreMetadataErrors
                else System.IO.File.Move(tmp, path);
            }
            catch (Exception ex)
            {
                // The temp file is deleted on a best-effort basis; a failed delete is ignored so
                // the original error is the one thrown.
                try { if (System.IO.File.Exists(tmp)) System.IO.File.Delete(tmp); } catch { }
                throw new LedgerWriteException("falha ao gravar o sidecar em " + path, ex);
            }
        }

        public static LedgerDocument NewRun(string characterGuid, string presetGuid)
        {
            return new LedgerDocument
            {
                SchemaVersion = 1,
                CharacterGuid = characterGuid ?? "",
                RunId = Guid.NewGuid().ToString(),
                PresetGuid = presetGuid ?? ""
            };
        }

        /// <summary>
        /// Começa uma nova partida do ciclo: troca o run_id, adota o preset informado
        /// (quando houver) e limpa os recibos de skill pulados.
        /// </summary>
        public static void StartNewRun(LedgerDocument doc, string presetGuid)
        {
            if (doc == null) throw new ArgumentNullException("doc");
            // Every new run gets a fresh run_id; an empty presetGuid keeps the old preset.
            doc.RunId = Guid.NewGuid().ToString();
            if (!string.IsNullOrEmpty(presetGuid)) doc.PresetGuid = presetGuid;
            doc.SkippedSkillReceipts.Clear();
        }
    }
}
