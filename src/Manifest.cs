/*
 * Holds the data shapes for a release manifest, its patch history, update progress, local install
 * state, transaction file lists and archive entries. Manifest.ValidatedPatches builds the ordered
 * patch list: each entry goes through Engine.ValidatePatch, versions must rise strictly, and the
 * last patch must match the manifest's own release fields.
 */
using System;
using System.Collections.Generic;
namespace SyleVo
{
    public sealed class PatchInfo { public string version { get; set; } public string updateUrl { get; set; } public HashInfo checksum { get; set; } public long size { get; set; } }
    public sealed class HashInfo { public string value { get; set; } public string hashingAlgorithm { get; set; } }
    public sealed class Manifest
    {
        public string version { get; set; }
        public string updateUrl { get; set; }
        public HashInfo checksum { get; set; }
        public long size { get; set; }
        public string marqueeText { get; set; }
        public string status { get; set; }
        public List<PatchInfo> patches { get; set; }
        public List<PatchInfo> ValidatedPatches()
        {
            var current = new PatchInfo { version = version, updateUrl = updateUrl, checksum = checksum, size = size };
            // An unset release ("0.0.0", no URL, size 0) with no patches yields an empty list;
            // with patches present it is still validated.
            if (version == "0.0.0" && string.IsNullOrEmpty(updateUrl) && size == 0)
                if (patches == null || patches.Count == 0) return new List<PatchInfo>();
            Engine.ValidatePatch(current);
            // With no patch list, the current release alone stands as the whole history. The
            // manifest's own list is returned, not a copy.
            List<PatchInfo> all = patches != null && patches.Count > 0 ? patches : new List<PatchInfo> { current };
            if (all.Count > 500) throw new System.IO.InvalidDataException("Lịch sử cập nhật quá dài.");
            // Starting from 0.0.0 means the first version must exceed it. For example, 1.0.0 then
            // 1.2.0 passes, while 1.2.0 then 1.2.0 throws.
            System.Version previous = new System.Version(0, 0, 0);
            foreach (var patch in all)
            {
                Engine.ValidatePatch(patch);
                var next = new System.Version(patch.version);
                if (next <= previous) throw new System.IO.InvalidDataException("Thứ tự bản vá không hợp lệ.");
                previous = next;
            }
            var last = all[all.Count - 1];
            // Checksums compare case-insensitively, so hex digests match in any letter case.
            if (last.version != version || last.updateUrl != updateUrl || !last.checksum.value.Equals(checksum.value, StringComparison.OrdinalIgnoreCase) || last.size != size)
                throw new System.IO.InvalidDataException("Bản vá cuối không khớp cấu hình phát hành.");
            return all;
        }
    }
    /// <summary>
    /// CanCancel defaults to true unless the caller passes false.
    /// </summary>
    public sealed class UpdateProgress { public string Text; public double Percent; public bool CanCancel; public UpdateProgress(string text, double percent, bool canCancel = true) { Text = text; Percent = percent; CanCancel = canCancel; } }
    public sealed class LocalState { public string version { get; set; } public string checksum { get; set; } }
    public sealed class Transaction { public string id { get; set; } public string oldState { get; set; } public List<FileRecord> files { get; set; } }
    public sealed class FileRecord { public string path { get; set; } public bool existed { get; set; } }
    public sealed class ArchiveItem { public string Name; public long Size; public bool Directory; }
}
