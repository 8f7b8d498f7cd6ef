/*
 * Plain data types used to pass customer records and their lookup lists between layers.
 * ServiceResult reports success or failure with an optional message. CustomerSaveDto gathers a
 * whole customer for one save call: contacts, an AddressDto, lawyer assignments, a visibility
 * scope, and child lists of authorized persons and attachments. Defaults mean a freshly created
 * DTO has no null collections, uses SA as its country, and has its dates set to local now.
 */
using System;
using System.Collections.Generic;

namespace IxreNor.Contracts
{
    /// <summary>
    /// Success and Message are init-only, so a result cannot change after it is created. Ok and
    /// Fail differ only in the Success flag.
    /// </summary>
    public class ServiceResult
    {
        public bool Success { get; init; }
        public string? Message { get; init; }
        public static ServiceResult Ok(string? msg = null) => new() { Success = true, Message = msg };
        public static ServiceResult Fail(string? msg = null) => new() { Success = false, Message = msg };
    }

    public class CustomerTypeDto
    {
        public int Id { get; set; }
        public string NameAr { get; set; } = string.Empty;
        public string? NameEn { get; set; }
        public bool IsIndividual { get; set; }
    }

    public class CountryDto
    {
        public string Iso2 { get; set; } = string.Empty;
        public string? Iso3 { get; set; }
        public string NameAr { get; set; } = string.Empty;
        public string? NameEn { get; set; }
    }

    public class NationalityDto
    {
        public string Iso2 { get; set; } = string.Empty;
        public string NameAr { get; set; } = string.Empty;
        public string? NameEn { get; set; }
    }

    /// <summary>
    /// Display joins the two values: DialCode "+966" with CountryIso2 "SA" gives "+966 (SA)".
    /// </summary>
    public class DialCodeDto
    {
        public string CountryIso2 { get; set; } = string.Empty;
        public string DialCode { get; set; } = string.Empty; // +966
        public string Display => $"{DialCode} ({CountryIso2})";
    }

    public class UserDto
    {
        public int Id { get; set; }
        public string UserName { get; set; } = string.Empty;
        public string FullName { get; set; } = string.Empty;
        public bool IsLawyer { get; set; }
        public bool IsAdmin { get; set; }

        // Team-based flags
        public bool IsTeamLead { get; set; }
        public int? TeamId { get; set; }
    }

    public class AddressDto
    {
        public string ShortAddress { get; set; } = string.Empty;
        public string BuildingNo { get; set; } = string.Empty;
        public string Street { get; set; } = string.Empty;
        public string SubNo { get; set; } = string.Empty;
        public string District { get; set; } = string.Empty;
        public string PostalCode { get; set; } = string.Empty;
        public string City { get; set; } = string.Empty;
        public string CountryIso2 { get; set; } = "SA"; // default
    }

    public class AuthorizedPersonDto
    {
        public string FullName { get; set; } = string.Empty;
        public string Relation { get; set; } = string.Empty;
        public string NationalId { get; set; } = string.Empty;
        public string DialCode { get; set; } = string.Empty;
        public string Mobile { get; set; } = string.Empty;
        public string NationalityIso2 { get; set; } = "SA";
        public string Email { get; set; } = string.Empty;
    }

    public class AttachmentDto
    {
        public int Id { get; set; }
        public string FileName { get; set; } = string.Empty;
        public string ContentType { get; set; } = "application/octet-stream";
        public byte[] Bytes { get; set; } = Array.Empty<byte>();
        public long SizeBytes { get; set; }
        /// <summary>
        /// Defaults to local time, not UTC, at the moment the object is constructed.
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.Now;

        // Indicates whether the binary content exists on DB
        public bool HasContent { get; set; } = true;
    }

    public class CustomerSaveDto
    {
        public int Id { get; set; } // 0 = new
        public string Code { get; set; } = string.Empty;

        public int CustomerTypeId { get; set; }
        public string Name { get; set; } = string.Empty;
        public string IdOrRegNo { get; set; } = string.Empty;

        // Contacts
        public string MobileDialCode { get; set; } = string.Empty;
        public string Mobile { get; set; } = string.Empty;
        public string PhoneDialCode { get; set; } = string.Empty;
        public string Phone { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;

        // Address
        public AddressDto Address { get; set; } = new();
        public string NationalityIso2 { get; set; } = "SA";

        // Registration
        public DateTime RegisterDate { get; set; } = DateTime.Now;
        public DateTime? RegistrationDate { get; set; }

        // Lawyers & Visibility
        public int? PrimaryLawyerUserId { get; set; }
        /// <summary>
        /// Starts as an empty list, so callers can add to it without a null check.
        /// </summary>
        public List<int> CoLawyerUserIds { get; set; } = new();
        /// <summary>
        /// New customers default to the Team scope.
        /// </summary>
        public VisibilityScopeDto Visibility { get; set; } = VisibilityScopeDto.Team;

        // Children
        public List<AuthorizedPersonDto> AuthorizedPersons { get; set; } = new();
        public List<AttachmentDto> Attachments { get; set; } = new();
    }
}
