// Stands in for the companion save helper calrafen.CompanionSaveHelper.dll, which
// CompanionSaveInstaller runs as `dotnet calrafen.CompanionSaveHelper.dll <request.json> <result.json>`
// from <exe folder>/save-helper/. It does the real edit on the stand-in saves:
//   save*.hg    LZ4 blocks, each behind the game's 16-byte chunk header (magic 0xFEEDA1E5,
//               compressed size, decompressed size, 0); the blocks decompress to the save JSON.
//   mf_save*.hg 48 bytes: magic 0xEEEEEEBE, format 1, JSON size, data file size, SHA-256 of the
//               data file.
// The save JSON uses plain keys. The pets of a context live in
// <BaseContext|ExpeditionContext>.PlayerStateData: Pets, PetAccessoryCustomisation and
// UnlockedPetSlots (one entry per companion slot; a vacant pet has CreatureID "^"), Eggs and
// PetBattleTeam.
// Stand-in tooling, not part of the protocol:
//   --write-saves <accounts root> <account folder>...  writes each <name>.json of a folder as the
//       pair <name>.hg and mf_<name>.hg under <accounts root>/<folder name>, dated by its Timestamp.
//   --read-save <save.hg>  prints the save's JSON.
// A file stand-in-fault.txt beside this program holding "wrong-staged-hash" makes `stage` report a
// staged data hash that does not match its file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using K4os.Compression.LZ4;

namespace CompanionSaveHelper
{
    internal static class Program
    {
        private const uint ChunkMagic = 0xFEEDA1E5;
        private const uint MetadataMagic = 0xEEEEEEBE;
        private const int ChunkSize = 0x80000;

        private static int Main(string[] args)
        {
            if (args.Length >= 2 && args[0] == "--write-saves")
            {
                foreach (string source in args.Skip(2)) WriteSaves(args[1], source);
                return 0;
            }
            if (args.Length == 2 && args[0] == "--read-save")
            {
                Console.Write(Encoding.UTF8.GetString(Decompress(File.ReadAllBytes(args[1]))));
                return 0;
            }
            if (args.Length != 2) return 2;
            JsonObject request = JsonNode.Parse(File.ReadAllText(args[0])).AsObject();
            JsonObject result = new JsonObject { ["RequestId"] = (string)request["RequestId"] };
            try
            {
                RequireNomNom((string)request["NomNomAppPath"]);
                string command = (string)request["Command"];
                if (command == "inspect") Inspect(request, result);
                else if (command == "stage") Stage(request, result);
                else throw new InvalidOperationException("Unknown helper command.");
                result["Success"] = true;
            }
            catch (Exception exception)
            {
                result["Success"] = false;
                result["Error"] = exception.Message;
            }
            File.WriteAllText(args[1], result.ToJsonString(), new UTF8Encoding(false));
            return (bool)result["Success"] ? 0 : 1;
        }

        /// <summary>
        /// The real helper loads the save codec from NomNom's folder; the stand-in only checks that
        /// the folder has the two files the installer looks for.
        /// </summary>
        private static void RequireNomNom(string folder)
        {
            if (!File.Exists(Path.Combine(folder, "NomNom.dll")) || !File.Exists(Path.Combine(folder, "libNOM.io.dll")))
                throw new InvalidOperationException("NomNom's save libraries were not found.");
        }

        private static void Inspect(JsonObject request, JsonObject result)
        {
            string folder = (string)request["SaveDirectory"];
            JsonArray saves = new JsonArray();
            foreach (string data in Directory.GetFiles(folder, "save*.hg").OrderBy(p => p, StringComparer.Ordinal))
            {
                string name = Path.GetFileName(data);
                int index = FileIndex(name);
                if (index < 1 || !File.Exists(Path.Combine(folder, "mf_" + name))) continue;
                JsonObject save = ReadPair(folder, name);
                string contextName = (string)save["ActiveContext"];
                JsonObject context = Context(save, contextName);
                JsonObject player = context["PlayerStateData"].AsObject();
                JsonArray vacant = new JsonArray();
                JsonArray pets = player["Pets"].AsArray();
                for (int slot = 0; slot < pets.Count; slot++)
                {
                    if ((string)pets[slot]["CreatureID"] == "^") vacant.Add(new JsonObject { ["Index"] = slot, ["Unlocked"] = (bool)player["UnlockedPetSlots"][slot] });
                }
                saves.Add(new JsonObject
                {
                    ["DataFileName"] = name,
                    // save.hg and save2.hg are character slot 1, save3.hg and save4.hg slot 2, and so on.
                    ["SaveSlot"] = (index + 1) / 2,
                    ["VacantSlots"] = vacant,
                    ["SaveName"] = (string)save["CommonStateData"]["SaveName"],
                    ["SaveKind"] = index % 2 == 1 ? "Auto" : "Manual",
                    ["GameMode"] = (string)context["GameMode"],
                    ["ContextName"] = contextName
                });
            }
            result["Saves"] = saves;
        }

        private static void Stage(JsonObject request, JsonObject result)
        {
            string folder = (string)request["SaveDirectory"];
            string staged = (string)request["StagedDirectory"];
            string name = (string)request["DataFileName"];
            int slot = (int)request["SlotIndex"];
            string expectedData = (string)request["ExpectedDataSha256"];
            string expectedMetadata = (string)request["ExpectedMetadataSha256"];
            if (FileIndex(name) < 1) throw new InvalidOperationException("Unsupported save file name.");
            if (Hash(File.ReadAllBytes(Path.Combine(folder, name))) != expectedData || Hash(File.ReadAllBytes(Path.Combine(folder, "mf_" + name))) != expectedMetadata)
                throw new InvalidOperationException("The save copy does not have the expected hashes.");
            JsonObject pet = request["Pet"] as JsonObject;
            if (pet == null || ((string)pet["CreatureID"] ?? "").Length < 2) throw new InvalidOperationException("The companion has no creature type.");

            JsonObject original = ReadPair(folder, name);
            string contextName = (string)request["ContextName"];
            JsonObject save = original.DeepClone().AsObject();
            JsonObject player = Context(save, contextName)["PlayerStateData"].AsObject();
            JsonArray pets = player["Pets"].AsArray();
            if (slot < 0 || slot >= pets.Count || (string)pets[slot]["CreatureID"] != "^") throw new InvalidOperationException("The chosen companion slot is not vacant.");
            bool unlocked = !(bool)player["UnlockedPetSlots"][slot];
            pets[slot] = pet.DeepClone();
            if (request["AccessoryCustomisation"] != null) player["PetAccessoryCustomisation"][slot] = request["AccessoryCustomisation"].DeepClone();
            player["UnlockedPetSlots"][slot] = true;

            Directory.CreateDirectory(staged);
            byte[] json = Encoding.UTF8.GetBytes(save.ToJsonString());
            byte[] data = Compress(json);
            File.WriteAllBytes(Path.Combine(staged, name), data);
            File.WriteAllBytes(Path.Combine(staged, "mf_" + name), Metadata(json.Length, data));

            // The staged pair is read back: the slot must hold the companion, and with the slot's
            // three entries put back the save must equal the original exactly.
            JsonObject written = ReadPair(staged, name);
            JsonObject writtenPlayer = Context(written, contextName)["PlayerStateData"].AsObject();
            JsonObject originalPlayer = Context(original, contextName)["PlayerStateData"].AsObject();
            bool holdsPet = JsonNode.DeepEquals(writtenPlayer["Pets"][slot], pet);
            foreach (string key in new[] { "Pets", "PetAccessoryCustomisation", "UnlockedPetSlots" }) writtenPlayer[key][slot] = originalPlayer[key][slot].DeepClone();
            bool preserved = JsonNode.DeepEquals(writtenPlayer["Eggs"], originalPlayer["Eggs"]) && JsonNode.DeepEquals(writtenPlayer["PetBattleTeam"], originalPlayer["PetBattleTeam"]);

            string stagedData = Hash(File.ReadAllBytes(Path.Combine(staged, name)));
            string fault = Path.Combine(AppContext.BaseDirectory, "stand-in-fault.txt");
            if (File.Exists(fault) && File.ReadAllText(fault).Trim() == "wrong-staged-hash") stagedData = expectedData;
            result["VerifiedExactChanges"] = holdsPet && JsonNode.DeepEquals(written, original);
            result["DataFileName"] = name;
            result["SlotIndex"] = slot;
            result["StagedDirectory"] = staged;
            result["StagedDataSha256"] = stagedData;
            result["StagedMetadataSha256"] = Hash(File.ReadAllBytes(Path.Combine(staged, "mf_" + name)));
            result["SourceSnapshotUnchanged"] = Hash(File.ReadAllBytes(Path.Combine(folder, name))) == expectedData && Hash(File.ReadAllBytes(Path.Combine(folder, "mf_" + name))) == expectedMetadata;
            result["EggsAndBattleTeamPreserved"] = preserved;
            result["UnlockedSlot"] = unlocked;
        }

        /// <summary>
        /// The pets of the main game are in BaseContext, those of an expedition in
        /// ExpeditionContext.
        /// </summary>
        private static JsonObject Context(JsonObject save, string contextName)
        {
            string key = contextName == "Main" ? "BaseContext" : contextName == "Season" ? "ExpeditionContext" : null;
            if (key == null || !(save[key] is JsonObject)) throw new InvalidOperationException("The save has no context " + contextName + ".");
            return save[key].AsObject();
        }

        /// <summary>
        /// Reads a data file after checking that its metadata file describes it.
        /// </summary>
        private static JsonObject ReadPair(string folder, string name)
        {
            byte[] data = File.ReadAllBytes(Path.Combine(folder, name));
            byte[] json = Decompress(data);
            if (!Metadata(json.Length, data).SequenceEqual(File.ReadAllBytes(Path.Combine(folder, "mf_" + name))))
                throw new InvalidDataException("The metadata of " + name + " does not match its save.");
            return JsonNode.Parse(json).AsObject();
        }

        private static byte[] Compress(byte[] json)
        {
            using (MemoryStream output = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(output))
            {
                for (int offset = 0; offset < json.Length; offset += ChunkSize)
                {
                    int length = Math.Min(ChunkSize, json.Length - offset);
                    byte[] block = new byte[LZ4Codec.MaximumOutputSize(length)];
                    int size = LZ4Codec.Encode(json, offset, length, block, 0, block.Length);
                    writer.Write(ChunkMagic); writer.Write((uint)size); writer.Write((uint)length); writer.Write(0u);
                    writer.Write(block, 0, size);
                }
                writer.Flush();
                return output.ToArray();
            }
        }

        private static byte[] Decompress(byte[] data)
        {
            using (MemoryStream output = new MemoryStream())
            using (BinaryReader reader = new BinaryReader(new MemoryStream(data)))
            {
                while (reader.BaseStream.Position < data.Length)
                {
                    uint magic = reader.ReadUInt32(); int size = (int)reader.ReadUInt32(); int length = (int)reader.ReadUInt32(); reader.ReadUInt32();
                    if (magic != ChunkMagic || length > ChunkSize) throw new InvalidDataException("Unsupported save chunk.");
                    byte[] block = new byte[length];
                    if (LZ4Codec.Decode(reader.ReadBytes(size), 0, size, block, 0, length) != length) throw new InvalidDataException("Damaged save chunk.");
                    output.Write(block, 0, length);
                }
                return output.ToArray();
            }
        }

        private static byte[] Metadata(int jsonLength, byte[] data)
        {
            using (MemoryStream output = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(output))
            {
                writer.Write(MetadataMagic); writer.Write(1u); writer.Write((uint)jsonLength); writer.Write((uint)data.Length);
                writer.Write(SHA256.HashData(data));
                writer.Flush();
                return output.ToArray();
            }
        }

        /// <summary>
        /// 1 for save.hg, n for saven.hg (2 to 30); 0 for any other name.
        /// </summary>
        private static int FileIndex(string name)
        {
            if (name == "save.hg") return 1;
            int index;
            return name.StartsWith("save", StringComparison.Ordinal) && name.EndsWith(".hg", StringComparison.Ordinal)
                && Int32.TryParse(name.Substring(4, name.Length - 7), out index) && index >= 2 && index <= 30 ? index : 0;
        }

        /// <summary>
        /// Uppercase hex, as the installer hashes.
        /// </summary>
        private static string Hash(byte[] bytes)
        {
            return Convert.ToHexString(SHA256.HashData(bytes));
        }

        private static void WriteSaves(string root, string source)
        {
            string account = Path.Combine(root, Path.GetFileName(Path.GetFullPath(source).TrimEnd(Path.DirectorySeparatorChar)));
            Directory.CreateDirectory(account);
            foreach (string file in Directory.GetFiles(source, "*.json"))
            {
                byte[] json = Encoding.UTF8.GetBytes(JsonNode.Parse(File.ReadAllText(file)).ToJsonString());
                string name = Path.GetFileNameWithoutExtension(file) + ".hg";
                byte[] data = Compress(json);
                File.WriteAllBytes(Path.Combine(account, name), data);
                File.WriteAllBytes(Path.Combine(account, "mf_" + name), Metadata(json.Length, data));
                // Whole seconds, so the times survive being restored on file systems that keep
                // microseconds.
                DateTime written = DateTimeOffset.FromUnixTimeSeconds((long)JsonNode.Parse(json)["Timestamp"]).UtcDateTime;
                File.SetLastWriteTimeUtc(Path.Combine(account, name), written);
                File.SetLastWriteTimeUtc(Path.Combine(account, "mf_" + name), written);
            }
        }
    }
}
