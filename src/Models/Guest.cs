/*
 * Guest record holding contact and address details, a single ID proof type, number and image path,
 * a photo path and a creation time, along with the guest's bookings and any number of separately
 * stored proof records.
 */
using System;
using System.Collections.Generic;

namespace Rooms.Models
{
    public class Guest
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// The WhatsApp webhook code looks guests up by matching the last ten digits of an incoming
        /// number against the end of this value.
        /// </summary>
        public string? Mobile { get; set; }
        public string? Email { get; set; }
        public string? Address { get; set; }
        public string? City { get; set; }
        public string? State { get; set; }
        public string IdProofType { get; set; } = "Aadhaar"; // Aadhaar, Passport, Driving License
        public string? IdProofNumber { get; set; }
        public string? IdProofPath { get; set; } // path to saved image
        public string? PhotoPath { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.Now;

        public List<Booking> Bookings { get; set; } = new();
        public List<GuestProof> Proofs { get; set; } = new();
    }
}
