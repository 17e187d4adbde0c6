using System;
using System.IO;
using System.Text;
using RoguelikeUnlimitedLevelProgression.Core;

namespace RoguelikeUnlimitedLevelProgression.Runtime
{
    // Persiste o sidecar do ledger, um arquivo por personagem. Escrita SEMPRE via
    // temp+Replace, com backup do anterior.
    public sealed class ReceiptLedgerStore
    {
        private readonly string _dir;

        public ReceiptLedgerStore(string directory)
        {
            // An empty path is rejected as well, so Path.Combine always has a real base.
            if (string.IsNullOrEmpty(directory)) throw new ArgumentNullException("directory");
            _dir = directory;
        }

        public string Directory { get { return _dir; } }

        public string PathFor(string characterGuid)
        {
            return Path.Combine(_dir, SafeName(characterGuid) + ".json");
        }

        public string BackupPathFor(string characterGuid)
        {
            return Path.Combine(_dir, SafeName(characterGuid) + ".json.bak");
        }

        // guid -> nome de arquivo seguro. O guid já é identificador controlado (hex/hífens),
        // mas sanitiza para defesa em profundidade contra caminho.
        public static string SafeName(string guid)
        {
            // Null and empty guids all map to unknown.json, so every such character shares one
            // file.
            if (string.IsNullOrEmpty(guid)) return "unknown";
            var sb = new StringBuilder(guid.Length);
            foreach (char c in guid)
            {
                // Only ASCII letters, digits, '-' and '_' pass; everything else, including '.',
                // path separators and non-ASCII letters, becomes '_'. Example: "a/b.c" gives
                // "a_b_c". Distinct guids can therefore map to the same file.
                bool ok = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || c == '-' || c == '_';
                sb.Append(ok ? c : '_');
            }
            return sb.ToString();
        }

        // Ok carrega. Missing devolve doc=null. Corrupted, UnsupportedSchema e IdentityMismatch reportam erro.
        public LedgerLoadStatus Load(string characterGuid, string expectedPresetGuid, out LedgerDocument doc, out string error)
        {
            doc = null;
            error = null;
            string path = PathFor(characterGuid);
            if (!File.Exists(path)) return LedgerLoadStatus.Missing;
            string json;
            // A read error is reported as Corrupted, not Missing, because the file exists.
            try { json = File.ReadAllText(path, Encoding.UTF8); }
            catch (Exception ex)
            {
                error = "leitura falhou: " + ex.Message;
                return LedgerLoadStatus.Corrupted;
            }
            LedgerParseStatus ps = LedgerDocument.Parse(json, out doc, out error);
            if (ps == LedgerParseStatus.UnsupportedSchema) return LedgerLoadStatus.UnsupportedSchema;
            if (ps != LedgerParseStatus.Ok)
            {
                if (string.IsNullOrEmpty(error)) error = "ledger corrompido";
                doc = null;
                return LedgerLoadStatus.Corrupted;
            }
            // Recusa divergência de identidade, em vez de aceitar um ledger de outro
            // save/preset. Comparação ordinal case-insensitive.
            if (!string.IsNullOrEmpty(expectedPresetGuid) && !string.IsNullOrEmpty(doc.PresetGuid) &&
                !string.Equals(doc.PresetGuid, expectedPresetGuid, StringComparison.OrdinalIgnoreCase))
            {
                error = "preset_guid divergente: ledger=" + doc.PresetGuid + " esperado=" + expectedPresetGuid;
                doc = null;
                return LedgerLoadStatus.IdentityMismatch;
            }
            // As with the preset, an empty guid on either side skips the check instead of failing
            // it.
            if (!string.IsNullOrEmpty(characterGuid) && !string.IsNullOrEmpty(doc.CharacterGuid) &&
                !string.Equals(doc.CharacterGuid, characterGuid, StringComparison.OrdinalIgnoreCase))
            {
                error = "character_guid divergente";
                doc = null;
                return LedgerLoadStatus.IdentityMismatch;
            }
            return LedgerLoadStatus.Ok;
        }

        // Grava temp+Replace+backup. Se a escrita falhar, lança LedgerWriteException;
        // o chamador decide o que fazer.
        public void Save(LedgerDocument doc)
        {
            if (doc == null) throw new ArgumentNullException("doc");
            string path = PathFor(doc.CharacterGuid);
            // The temp file sits beside the target, so Replace and Move stay in the same
            // directory.
            string tmp = path + ".tmp";
            string json = doc.Serialize();
            try
            {
                // The directory is recreated on every save if it was removed.
                System.IO.Directory.CreateDirectory(_dir);
                // Written as UTF-8 without a BOM. Load reads with Encoding.UTF8, which accepts
                // either form.
                File.WriteAllText(tmp, json, new UTF8Encoding(false));
                if (File.Exists(path))
                {
                    // File.Replace moves the current file into the .bak path, overwriting any
                    // older backup, so only one previous version is kept.
                    File.Replace(tmp, path, BackupPathFor(doc.CharacterGuid), true);
                }
                else
                {
                    // On the first save there is nothing to back up, so no .bak is created.
                    File.Move(tmp, path);
                }
            }
            catch (Exception ex)
            {
                // A failed cleanup is swallowed so the original cause still reaches the caller
                // inside LedgerWriteException.
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                throw new LedgerWriteException("falha ao gravar o sidecar em " + path, ex);
            }
        }

        // Documento fresco de um run novo (schema 1, guids atribuídos por quem chamar).
        public static LedgerDocument NewRun(string characterGuid, string presetGuid)
        {
            // Every call gets a fresh RunId. The schema version is fixed at 1.
            return new LedgerDocument
            {
                SchemaVersion = LedgerDocument.SupportedSchemaVersion,
                CharacterGuid = characterGuid ?? "",
                RunId = System.Guid.NewGuid().ToString(),
                PresetGuid = presetGuid ?? "",
            };
        }

        // Reinicia o ledger para um run novo no MESMO save: novo run_id e sem skips.
        // Preserva character_guid (identidade estável do personagem). Atualiza o
        // preset_guid se informado e não-vazio.
        public static void StartNewRun(LedgerDocument doc, string presetGuid)
        {
            if (doc == null) throw new ArgumentNullException("doc");
            doc.RunId = System.Guid.NewGuid().ToString();
            if (!string.IsNullOrEmpty(presetGuid)) doc.PresetGuid = presetGuid;
            // The skip list is cleared in place. Fields other than RunId and PresetGuid are kept.
            doc.SkippedSkillReceipts.Clear();
        }
    }
}
