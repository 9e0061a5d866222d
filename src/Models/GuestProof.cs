/*
 * One stored proof document for a guest, linked through GuestId, with its type, saved file path,
 * the original file name if known, remarks and upload time.
 */
using System;

namespace Rooms.Models
{
    public class GuestProof
    {
        public int Id { get; set; }
        public int GuestId { get; set; }
        public Guest Guest { get; set; } = null!;
        public string ProofType { get; set; } = string.Empty; // Aadhaar, Passport, Driving License
        public string FilePath { get; set; } = string.Empty;
        public string? OriginalFileName { get; set; }
        public string? Remarks { get; set; }
        public DateTime UploadDate { get; set; } = DateTime.Now;
    }
}
