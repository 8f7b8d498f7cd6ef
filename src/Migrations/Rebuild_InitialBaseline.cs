/*
 * The first migration: creates, on an empty SQL Server database, every table, index and foreign key
 * that exists before the later migrations (internal tasks and their conversation, session
 * litigation level, cassation and Hijri deadline fields, payment accounts) add theirs. The three
 * link tables take their keys from the helpers in Rebuild_InitialBaseline.LinkTableKeys.cs. Down drops it all.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using IxreNor.Infrastructure;

#nullable disable

namespace IxreNor.Migrations
{
    /// <summary>
    /// RebuildInitialBaseline
    /// </summary>
    [DbContext(typeof(AppDbContext))]
    [Migration("20260301000000_Rebuild_InitialBaseline")]
    public partial class Rebuild_InitialBaseline : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.EnsureSchema(
                name: "dbo");

            migrationBuilder.CreateTable(
                name: "AuthorizedRelationTypes",
                schema: "dbo",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    NameAr = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: false),
                    NameEn = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: true),
                    IsActive = table.Column<bool>(type: "bit", nullable: false),
                    OrderIndex = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AuthorizedRelationTypes", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "CitiesCourts",
                schema: "dbo",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    NameAr = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: false),
                    NameEn = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: true),
                    Code = table.Column<string>(type: "nvarchar(32)", maxLength: 32, nullable: true),
                    CountryCode = table.Column<string>(type: "nvarchar(4)", maxLength: 4, nullable: true),
                    IsActive = table.Column<bool>(type: "bit", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CitiesCourts", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "Countries",
                schema: "dbo",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Iso2 = table.Column<string>(type: "nvarchar(2)", maxLength: 2, nullable: false),
                    Iso3 = table.Column<string>(type: "nvarchar(3)", maxLength: 3, nullable: true),
                    NameAr = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: false),
                    NameEn = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: false),
                    Region = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                    Subregion = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                    IsActive = table.Column<bool>(type: "bit", nullable: false),
                    OrderIndex = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Countries", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "CountryDialCodes",
                schema: "dbo",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    DialCode = table.Column<string>(type: "nvarchar(16)", maxLength: 16, nullable: false),
                    IsActive = table.Column<bool>(type: "bit", nullable: false),
                    OrderIndex = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CountryDialCodes", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "CustomerNumberingSettings",
                schema: "dbo",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Seed = table.Column<int>(type: "int", nullable: false),
                    LastReset = table.Column<DateTime>(type: "datetime2", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CustomerNumberingSettings", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "CustomerTypes",
                schema: "dbo",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    NameAr = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    NameEn = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CustomerTypes", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "Employees",
                schema: "dbo",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    FullName = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                    Phone = table.Column<string>(type: "nvarchar(32)", maxLength: 32, nullable: false),
                    Email = table.Column<string>(type: "nvarchar(254)", maxLength: 254, nullable: false),
                    JobTitle = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: false),
                    BaseSalary = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    HousingAllowance = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    TransportationAllowance = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    OtherAllowances = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    HireDate = table.Column<DateTime>(type: "date", nullable: false),
                    IsActive = table.Column<bool>(type: "bit", nullable: false, defaultValue: true),
                    Notes = table.Column<string>(type: "nvarchar(1000)", maxLength: 1000, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Employees", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "IdentitySettings",
                schema: "dbo",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    ArabicName = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: true),
                    EnglishName = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: true),
                    RegistryNumber = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                    ManagerName = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: true),
                    FoundedOnGregorian = table.Column<DateTime>(type: "datetime2", nullable: true),
                    FoundedOnHijriDisplay = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                    Phone = table.Column<string>(type: "nvarchar(32)", maxLength: 32, nullable: true),
                    Mobile = table.Column<string>(type: "nvarchar(32)", maxLength: 32, nullable: true),
                    Email = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: true),
                    WebsiteUrl = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: true),
                    BuildingNumber = table.Column<string>(type: "nvarchar(10)", maxLength: 10, nullable: true),
                    AdditionalNumber = table.Column<string>(type: "nvarchar(10)", maxLength: 10, nullable: true),
                    StreetName = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: true),
                    UnitNumber = table.Column<string>(type: "nvarchar(16)", maxLength: 16, nullable: true),
                    District = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: true),
                    City = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: true),
                    PostalCode = table.Column<string>(type: "nvarchar(10)", maxLength: 10, nullable: true),
                    Country = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    TwitterUrl = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: true),
                    FacebookUrl = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: true),
                    LinkedInUrl = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: true),
                    YouTubeUrl = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: true),
                    InstagramUrl = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: true),
                    TelegramUrl = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: true),
                    TikTokUrl = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: true),
                    WhatsAppUrl = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                    UnifiedContactUrl = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: true),
                    UnifiedQrPng = table.Column<byte[]>(type: "varbinary(max)", nullable: true),
                    UnifiedQrGeneratedAtUtc = table.Column<DateTime>(type: "datetime2", nullable: true),
                    UnifiedQrSourceSnapshot = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    LogoBytes = table.Column<byte[]>(type: "varbinary(max)", nullable: true),
                    LogoFileName = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: true),
                    LogoContentType = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                    SealFileName = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: true),
                    SealContentType = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                    IsActive = table.Column<bool>(type: "bit", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "datetime2", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_IdentitySettings", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "Nationalities",
                schema: "dbo",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Iso2 = table.Column<string>(type: "nvarchar(2)", maxLength: 2, nullable: true),
                    NationalityAr = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: false),
                    NationalityEn = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: false),
                    IsActive = table.Column<bool>(type: "bit", nullable: false),
                    OrderIndex = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Nationalities", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "PayrollRuns",
                schema: "dbo",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    RunYear = table.Column<int>(type: "int", nullable: false),
                    RunMonth = table.Column<int>(type: "int", nullable: false),
                    RunDate = table.Column<DateTime>(type: "date", nullable: false),
                    Title = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true),
                    Notes = table.Column<string>(type: "nvarchar(1000)", maxLength: 1000, nullable: true),
                    IsPosted = table.Column<bool>(type: "bit", nullable: false, defaultValue: false),
                    CreatedAtUtc = table.Column<DateTime>(type: "datetime2", nullable: false, defaultValueSql: "GETUTCDATE()"),
                    CreatedByUserId = table.Column<int>(type: "int", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PayrollRuns", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "Permissions",
                schema: "dbo",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Key = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: false),
                    DisplayName = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: false),
                    Category = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: false),
                    Action = table.Column<string>(type: "nvarchar(32)", maxLength: 32, nullable: false),
                    Description = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: true),
                    IsBuiltin = table.Column<bool>(type: "bit", nullable: false),
                    IsActive = table.Column<bool>(type: "bit", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Permissions", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "Roles",
                schema: "dbo",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Name = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: false),
                    Description = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: true),
                    IsActive = table.Column<bool>(type: "bit", nullable: false),
                    IsBuiltin = table.Column<bool>(type: "bit", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Roles", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "Services",
                schema: "dbo",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    ServiceName = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                    IsActive = table.Column<bool>(type: "bit", nullable: false, defaultValue: true),
                    OrderIndex = table.Column<int>(type: "int", nullable: false, defaultValue: 0),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false, defaultValueSql: "GETUTCDATE()")
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Services", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "Teams",
                schema: "dbo",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Name = table.Column<string>(type: "nvarchar(150)", maxLength: 150, nullable: false),
                    Description = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true),
                    IsActive = table.Column<bool>(type: "bit", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Teams", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "Users",
                schema: "dbo",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Username = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: false),
                    FullName = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                    Phone = table.Column<string>(type: "nvarchar(32)", maxLength: 32, nullable: true),
                    Email = table.Column<string>(type: "nvarchar(254)", maxLength: 254, nullable: false),
                    IsActive = table.Column<bool>(type: "bit", nullable: false),
                    IsSystem = table.Column<bool>(type: "bit", nullable: false),
                    MustChangePassword = table.Column<bool>(type: "bit", nullable: false),
                    PasswordHash = table.Column<byte[]>(type: "varbinary(max)", nullable: false),
                    Salt = table.Column<byte[]>(type: "varbinary(max)", nullable: false),
                    FailedLoginCount = table.Column<int>(type: "int", nullable: false),
                    LockoutEndAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    LastLoginAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    Notes = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false, defaultValueSql: "GETUTCDATE()")
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Users", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "IdentityAttachments",
                schema: "dbo",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    IdentitySettingsId = table.Column<int>(type: "int", nullable: false),
                    FileName = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: false),
                    ContentType = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: false),
                    Category = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: false),
                    Notes = table.Column<string>(type: "nvarchar(512)", maxLength: 512, nullable: true),
                    FileBytes = table.Column<byte[]>(type: "varbinary(max)", nullable: false),
                    FileSize = table.Column<long>(type: "bigint", nullable: false),
                    IsActive = table.Column<bool>(type: "bit", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "datetime2", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_IdentityAttachments", x => x.Id);
                    table.ForeignKey(
                        name: "FK_IdentityAttachments_IdentitySettings_IdentitySettingsId",
                        column: x => x.IdentitySettingsId,
                        principalSchema: "dbo",
                        principalTable: "IdentitySettings",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "PayrollRunLines",
                schema: "dbo",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    PayrollRunId = table.Column<int>(type: "int", nullable: false),
                    EmployeeId = table.Column<int>(type: "int", nullable: false),
                    BaseSalary = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    HousingAllowance = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    TransportationAllowance = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    OtherAllowances = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    OvertimeAmount = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    Commissions = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    Rewards = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    TotalEarnings = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    SocialSecurityDeduction = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    AbsenceDeduction = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    PenaltiesDeduction = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    AdvancesDeduction = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    CustodySettlementDeduction = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    TotalDeductions = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    NetPay = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    Notes = table.Column<string>(type: "nvarchar(1000)", maxLength: 1000, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PayrollRunLines", x => x.Id);
                    table.ForeignKey(
                        name: "FK_PayrollRunLines_Employees_EmployeeId",
                        column: x => x.EmployeeId,
                        principalSchema: "dbo",
                        principalTable: "Employees",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_PayrollRunLines_PayrollRuns_PayrollRunId",
                        column: x => x.PayrollRunId,
                        principalSchema: "dbo",
                        principalTable: "PayrollRuns",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "RolePermissions",
                schema: "dbo",
                columns: table => new
                {
                    RoleId = table.Column<int>(type: "int", nullable: false),
                    PermissionId = table.Column<int>(type: "int", nullable: false)
                },
                constraints: ConfigureRolePermissions);

            migrationBuilder.CreateTable(
                name: "Customers",
                schema: "dbo",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Code = table.Column<string>(type: "nvarchar(32)", maxLength: 32, nullable: false),
                    CustomerTypeId = table.Column<int>(type: "int", nullable: false),
                    Name = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                    IdOrRegNo = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: false),
                    MobileDialCode = table.Column<string>(type: "nvarchar(8)", maxLength: 8, nullable: false),
                    Mobile = table.Column<string>(type: "nvarchar(32)", maxLength: 32, nullable: false),
                    PhoneDialCode = table.Column<string>(type: "nvarchar(8)", maxLength: 8, nullable: false),
                    Phone = table.Column<string>(type: "nvarchar(32)", maxLength: 32, nullable: false),
                    Email = table.Column<string>(type: "nvarchar(254)", maxLength: 254, nullable: true),
                    ShortAddress = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: false),
                    BuildingNo = table.Column<string>(type: "nvarchar(10)", maxLength: 10, nullable: false),
                    Street = table.Column<string>(type: "nvarchar(120)", maxLength: 120, nullable: false),
                    SubNo = table.Column<string>(type: "nvarchar(10)", maxLength: 10, nullable: false),
                    District = table.Column<string>(type: "nvarchar(80)", maxLength: 80, nullable: false),
                    PostalCode = table.Column<string>(type: "nvarchar(10)", maxLength: 10, nullable: false),
                    City = table.Column<string>(type: "nvarchar(80)", maxLength: 80, nullable: false),
                    CountryIso2 = table.Column<string>(type: "nvarchar(2)", maxLength: 2, nullable: false),
                    NationalityIso2 = table.Column<string>(type: "nvarchar(2)", maxLength: 2, nullable: true),
                    VisibilityScope = table.Column<int>(type: "int", nullable: false, defaultValue: 0),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false, defaultValueSql: "GETUTCDATE()"),
                    RegistrationDate = table.Column<DateTime>(type: "datetime2", nullable: false, defaultValueSql: "GETDATE()"),
                    CreatedByUserId = table.Column<int>(type: "int", nullable: false),
                    PrimaryLawyerUserId = table.Column<int>(type: "int", nullable: true),
                    IsActive = table.Column<bool>(type: "bit", nullable: true),
                    MinistryNumber = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Job = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Customers", x => x.Id);
                    table.ForeignKey(
                        name: "FK_Customers_Users_CreatedByUserId",
                        column: x => x.CreatedByUserId,
                        principalSchema: "dbo",
                        principalTable: "Users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_Customers_Users_PrimaryLawyerUserId",
                        column: x => x.PrimaryLawyerUserId,
                        principalSchema: "dbo",
                        principalTable: "Users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "TeamMembers",
                schema: "dbo",
                columns: table => new
                {
                    TeamId = table.Column<int>(type: "int", nullable: false),
                    UserId = table.Column<int>(type: "int", nullable: false),
                    IsLead = table.Column<bool>(type: "bit", nullable: false),
                    JoinedAt = table.Column<DateTime>(type: "datetime2", nullable: false, defaultValueSql: "GETUTCDATE()"),
                    IsActive = table.Column<bool>(type: "bit", nullable: false, defaultValue: true)
                },
                constraints: ConfigureTeamMembers);

            migrationBuilder.CreateTable(
                name: "UserRoles",
                schema: "dbo",
                columns: table => new
                {
                    UserId = table.Column<int>(type: "int", nullable: false),
                    RoleId = table.Column<int>(type: "int", nullable: false)
                },
                constraints: ConfigureUserRoles);

            migrationBuilder.CreateTable(
                name: "CustomerAttachments",
                schema: "dbo",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    CustomerId = table.Column<int>(type: "int", nullable: false),
                    FileName = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: false),
                    ContentType = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: false),
                    Bytes = table.Column<byte[]>(type: "varbinary(max)", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false, defaultValueSql: "GETUTCDATE()")
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CustomerAttachments", x => x.Id);
                    table.ForeignKey(
                        name: "FK_CustomerAttachments_Customers_CustomerId",
                        column: x => x.CustomerId,
                        principalSchema: "dbo",
                        principalTable: "Customers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "CustomerAuthorizedPersons",
                schema: "dbo",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    CustomerId = table.Column<int>(type: "int", nullable: false),
                    FullName = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                    Relation = table.Column<string>(type: "nvarchar(80)", maxLength: 80, nullable: false),
                    NationalId = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: false),
                    DialCode = table.Column<string>(type: "nvarchar(8)", maxLength: 8, nullable: false),
                    Mobile = table.Column<string>(type: "nvarchar(32)", maxLength: 32, nullable: false),
                    NationalityIso2 = table.Column<string>(type: "nvarchar(2)", maxLength: 2, nullable: true),
                    Email = table.Column<string>(type: "nvarchar(254)", maxLength: 254, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CustomerAuthorizedPersons", x => x.Id);
                    table.ForeignKey(
                        name: "FK_CustomerAuthorizedPersons_Customers_CustomerId",
                        column: x => x.CustomerId,
                        principalSchema: "dbo",
                        principalTable: "Customers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "CustomerCoLawyers",
                schema: "dbo",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    CustomerId = table.Column<int>(type: "int", nullable: false),
                    UserId = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CustomerCoLawyers", x => x.Id);
                    table.ForeignKey(
                        name: "FK_CustomerCoLawyers_Customers_CustomerId",
                        column: x => x.CustomerId,
                        principalSchema: "dbo",
                        principalTable: "Customers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_CustomerCoLawyers_Users_UserId",
                        column: x => x.UserId,
                        principalSchema: "dbo",
                        principalTable: "Users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "PowersOfAttorney",
                schema: "dbo",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    CustomerId = table.Column<int>(type: "int", nullable: false),
                    PowerNumber = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: false),
                    PrincipalName = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true),
                    IssueDate = table.Column<DateTime>(type: "date", nullable: true),
                    IssueDateHijri = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    ExpiryDate = table.Column<DateTime>(type: "date", nullable: true),
                    ExpiryDateHijri = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Status = table.Column<string>(type: "nvarchar(32)", maxLength: 32, nullable: false, defaultValue: "ساري"),
                    Notes = table.Column<string>(type: "nvarchar(1000)", maxLength: 1000, nullable: true),
                    IsActive = table.Column<bool>(type: "bit", nullable: false, defaultValue: true),
                    TrackInDashboard = table.Column<bool>(type: "bit", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false, defaultValueSql: "GETUTCDATE()"),
                    CreatedByUserId = table.Column<int>(type: "int", nullable: true),
                    UpdatedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    UpdatedByUserId = table.Column<int>(type: "int", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PowersOfAttorney", x => x.Id);
                    table.ForeignKey(
                        name: "FK_PowersOfAttorney_Customers_CustomerId",
                        column: x => x.CustomerId,
                        principalSchema: "dbo",
                        principalTable: "Customers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "LegalCases",
                schema: "dbo",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    CaseNumber = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                    CustomerId = table.Column<int>(type: "int", nullable: false),
                    PrimaryLawyerUserId = table.Column<int>(type: "int", nullable: false),
                    PrimaryPowerOfAttorneyId = table.Column<int>(type: "int", nullable: true),
                    CaseType = table.Column<int>(type: "int", nullable: false),
                    Court = table.Column<int>(type: "int", nullable: false),
                    Status = table.Column<int>(type: "int", nullable: false),
                    CurrentStage = table.Column<int>(type: "int", nullable: false),
                    LitigationLevel = table.Column<int>(type: "int", nullable: false),
                    City = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: false),
                    AppealCaseNumber = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    SupremeCaseNumber = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    EnforcementNumber = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    AppealDeadline = table.Column<DateTime>(type: "datetime2", nullable: true),
                    OpenDate = table.Column<DateTime>(type: "date", nullable: true),
                    FiledOn = table.Column<DateTime>(type: "datetime2", nullable: true),
                    FiledOnHijriDisplay = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                    Plaintiff = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true),
                    Defendant = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true),
                    FeesAmount = table.Column<decimal>(type: "decimal(18,2)", nullable: true),
                    Description = table.Column<string>(type: "nvarchar(2000)", maxLength: 2000, nullable: true),
                    Notes = table.Column<string>(type: "nvarchar(1000)", maxLength: 1000, nullable: true),
                    IsActive = table.Column<bool>(type: "bit", nullable: false, defaultValue: true),
                    FollowUpSnoozedUntil = table.Column<DateTime>(type: "datetime2", nullable: true),
                    IsFollowUpHidden = table.Column<bool>(type: "bit", nullable: false, defaultValue: false),
                    FollowUpHiddenReason = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false, defaultValueSql: "GETUTCDATE()"),
                    CreatedByUserId = table.Column<int>(type: "int", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LegalCases", x => x.Id);
                    table.ForeignKey(
                        name: "FK_LegalCases_Customers_CustomerId",
                        column: x => x.CustomerId,
                        principalSchema: "dbo",
                        principalTable: "Customers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_LegalCases_PowersOfAttorney_PrimaryPowerOfAttorneyId",
                        column: x => x.PrimaryPowerOfAttorneyId,
                        principalSchema: "dbo",
                        principalTable: "PowersOfAttorney",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_LegalCases_Users_CreatedByUserId",
                        column: x => x.CreatedByUserId,
                        principalSchema: "dbo",
                        principalTable: "Users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_LegalCases_Users_PrimaryLawyerUserId",
                        column: x => x.PrimaryLawyerUserId,
                        principalSchema: "dbo",
                        principalTable: "Users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "PowerOfAttorneyAttachments",
                schema: "dbo",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    PowerOfAttorneyId = table.Column<int>(type: "int", nullable: false),
                    FileName = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: false),
                    ContentType = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: false),
                    Bytes = table.Column<byte[]>(type: "varbinary(max)", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false, defaultValueSql: "GETUTCDATE()")
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PowerOfAttorneyAttachments", x => x.Id);
                    table.ForeignKey(
                        name: "FK_PowerOfAttorneyAttachments_PowersOfAttorney_PowerOfAttorneyId",
                        column: x => x.PowerOfAttorneyId,
                        principalSchema: "dbo",
                        principalTable: "PowersOfAttorney",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "ExpenseVouchers",
                schema: "dbo",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    VoucherNo = table.Column<string>(type: "nvarchar(32)", maxLength: 32, nullable: false),
                    VoucherDate = table.Column<DateTime>(type: "datetime2", nullable: false),
                    Category = table.Column<int>(type: "int", nullable: false),
                    ExpenseType = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    TotalAmount = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    CurrencyCode = table.Column<string>(type: "nvarchar(8)", maxLength: 8, nullable: false),
                    PaymentMethod = table.Column<string>(type: "nvarchar(32)", maxLength: 32, nullable: false),
                    PaidFromAccountName = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: false),
                    Description = table.Column<string>(type: "nvarchar(1000)", maxLength: 1000, nullable: false),
                    SupplierName = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true),
                    InvoiceNo = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                    InvoiceDate = table.Column<DateTime>(type: "date", nullable: true),
                    SalaryPaymentKind = table.Column<string>(type: "nvarchar(32)", maxLength: 32, nullable: true),
                    CustomerId = table.Column<int>(type: "int", nullable: true),
                    LegalCaseId = table.Column<int>(type: "int", nullable: true),
                    EmployeeId = table.Column<int>(type: "int", nullable: true),
                    Status = table.Column<string>(type: "nvarchar(32)", maxLength: 32, nullable: false),
                    IsPosted = table.Column<bool>(type: "bit", nullable: false, defaultValue: false),
                    PostedAtUtc = table.Column<DateTime>(type: "datetime2", nullable: true),
                    PostedByUserId = table.Column<int>(type: "int", nullable: true),
                    InternalNotes = table.Column<string>(type: "nvarchar(1000)", maxLength: 1000, nullable: true),
                    CreatedAtUtc = table.Column<DateTime>(type: "datetime2", nullable: false, defaultValueSql: "GETUTCDATE()"),
                    CreatedByUserId = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ExpenseVouchers", x => x.Id);
                    table.ForeignKey(
                        name: "FK_ExpenseVouchers_Customers_CustomerId",
                        column: x => x.CustomerId,
                        principalSchema: "dbo",
                        principalTable: "Customers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_ExpenseVouchers_Employees_EmployeeId",
                        column: x => x.EmployeeId,
                        principalSchema: "dbo",
                        principalTable: "Employees",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_ExpenseVouchers_LegalCases_LegalCaseId",
                        column: x => x.LegalCaseId,
                        principalSchema: "dbo",
                        principalTable: "LegalCases",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_ExpenseVouchers_Users_CreatedByUserId",
                        column: x => x.CreatedByUserId,
                        principalSchema: "dbo",
                        principalTable: "Users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_ExpenseVouchers_Users_PostedByUserId",
                        column: x => x.PostedByUserId,
                        principalSchema: "dbo",
                        principalTable: "Users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "GovernmentTransactions",
                schema: "dbo",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    CustomerId = table.Column<int>(type: "int", nullable: false),
                    CustomerSequence = table.Column<int>(type: "int", nullable: false, defaultValue: 0),
                    LegalCaseId = table.Column<int>(type: "int", nullable: true),
                    TransactionNumber = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                    ExternalReferenceNumber = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: true),
                    AuthorityName = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true),
                    ServiceName = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true),
                    RequestType = table.Column<int>(type: "int", nullable: false, defaultValue: 1),
                    Channel = table.Column<int>(type: "int", nullable: false, defaultValue: 1),
                    CurrentStage = table.Column<int>(type: "int", nullable: false, defaultValue: 1),
                    Status = table.Column<int>(type: "int", nullable: false, defaultValue: 1),
                    Priority = table.Column<int>(type: "int", nullable: false, defaultValue: 1),
                    AssignedUserId = table.Column<int>(type: "int", nullable: true),
                    TransactionDate = table.Column<DateTime>(type: "date", nullable: true),
                    SubmittedAt = table.Column<DateTime>(type: "date", nullable: true),
                    DueDate = table.Column<DateTime>(type: "date", nullable: true),
                    CompletedAt = table.Column<DateTime>(type: "date", nullable: true),
                    Description = table.Column<string>(type: "nvarchar(1000)", maxLength: 1000, nullable: true),
                    Notes = table.Column<string>(type: "nvarchar(1000)", maxLength: 1000, nullable: true),
                    IsActive = table.Column<bool>(type: "bit", nullable: false, defaultValue: true),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false, defaultValueSql: "GETUTCDATE()"),
                    UpdatedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    CreatedByUserId = table.Column<int>(type: "int", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_GovernmentTransactions", x => x.Id);
                    table.ForeignKey(
                        name: "FK_GovernmentTransactions_Customers_CustomerId",
                        column: x => x.CustomerId,
                        principalSchema: "dbo",
                        principalTable: "Customers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_GovernmentTransactions_LegalCases_LegalCaseId",
                        column: x => x.LegalCaseId,
                        principalSchema: "dbo",
                        principalTable: "LegalCases",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_GovernmentTransactions_Users_AssignedUserId",
                        column: x => x.AssignedUserId,
                        principalSchema: "dbo",
                        principalTable: "Users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_GovernmentTransactions_Users_CreatedByUserId",
                        column: x => x.CreatedByUserId,
                        principalSchema: "dbo",
                        principalTable: "Users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "LegalCaseAttachments",
                schema: "dbo",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    LegalCaseId = table.Column<int>(type: "int", nullable: false),
                    FileName = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: false),
                    ContentType = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: true),
                    SizeBytes = table.Column<long>(type: "bigint", nullable: false),
                    FileData = table.Column<byte[]>(type: "varbinary(max)", nullable: false),
                    CreatedAtUtc = table.Column<DateTime>(type: "datetime2", nullable: false, defaultValueSql: "GETUTCDATE()"),
                    CreatedByUserId = table.Column<int>(type: "int", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LegalCaseAttachments", x => x.Id);
                    table.ForeignKey(
                        name: "FK_LegalCaseAttachments_LegalCases_LegalCaseId",
                        column: x => x.LegalCaseId,
                        principalSchema: "dbo",
                        principalTable: "LegalCases",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_LegalCaseAttachments_Users_CreatedByUserId",
                        column: x => x.CreatedByUserId,
                        principalSchema: "dbo",
                        principalTable: "Users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "LegalCaseDeadlines",
                schema: "dbo",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    LegalCaseId = table.Column<int>(type: "int", nullable: false),
                    Title = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                    DueDate = table.Column<DateTime>(type: "date", nullable: false),
                    IsHandled = table.Column<bool>(type: "bit", nullable: false),
                    Notes = table.Column<string>(type: "nvarchar(1000)", maxLength: 1000, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LegalCaseDeadlines", x => x.Id);
                    table.ForeignKey(
                        name: "FK_LegalCaseDeadlines_LegalCases_LegalCaseId",
                        column: x => x.LegalCaseId,
                        principalSchema: "dbo",
                        principalTable: "LegalCases",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "LegalCaseSessions",
                schema: "dbo",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    LegalCaseId = table.Column<int>(type: "int", nullable: false),
                    SessionNumber = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                    CaseNumberSnapshot = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                    CaseSubjectSnapshot = table.Column<string>(type: "nvarchar(2000)", maxLength: 2000, nullable: true),
                    SessionDate = table.Column<DateTime>(type: "date", nullable: true),
                    SessionDateHijri = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                    SessionTimeText = table.Column<string>(type: "nvarchar(16)", maxLength: 16, nullable: true),
                    SessionType = table.Column<int>(type: "int", nullable: false),
                    SessionStatus = table.Column<int>(type: "int", nullable: false),
                    AttendanceMode = table.Column<int>(type: "int", nullable: false),
                    AttendingLawyerUserId = table.Column<int>(type: "int", nullable: true),
                    CaseStatusAfterSession = table.Column<int>(type: "int", nullable: true),
                    Summary = table.Column<string>(type: "nvarchar(4000)", maxLength: 4000, nullable: true),
                    Notes = table.Column<string>(type: "nvarchar(4000)", maxLength: 4000, nullable: true),
                    NextSessionDate = table.Column<DateTime>(type: "date", nullable: true),
                    IsNextSessionDatePending = table.Column<bool>(type: "bit", nullable: false, defaultValue: false),
                    NextSessionDateHijri = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                    NextSessionTimeText = table.Column<string>(type: "nvarchar(16)", maxLength: 16, nullable: true),
                    NextAttendanceMode = table.Column<int>(type: "int", nullable: true),
                    NextAttendingLawyerUserId = table.Column<int>(type: "int", nullable: true),
                    NextSessionRequests = table.Column<string>(type: "nvarchar(4000)", maxLength: 4000, nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false, defaultValueSql: "GETUTCDATE()"),
                    CreatedByUserId = table.Column<int>(type: "int", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LegalCaseSessions", x => x.Id);
                    table.ForeignKey(
                        name: "FK_LegalCaseSessions_LegalCases_LegalCaseId",
                        column: x => x.LegalCaseId,
                        principalSchema: "dbo",
                        principalTable: "LegalCases",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_LegalCaseSessions_Users_AttendingLawyerUserId",
                        column: x => x.AttendingLawyerUserId,
                        principalSchema: "dbo",
                        principalTable: "Users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_LegalCaseSessions_Users_CreatedByUserId",
                        column: x => x.CreatedByUserId,
                        principalSchema: "dbo",
                        principalTable: "Users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_LegalCaseSessions_Users_NextAttendingLawyerUserId",
                        column: x => x.NextAttendingLawyerUserId,
                        principalSchema: "dbo",
                        principalTable: "Users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "LegalCaseStatusHistory",
                schema: "dbo",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    LegalCaseId = table.Column<int>(type: "int", nullable: false),
                    Status = table.Column<int>(type: "int", nullable: false),
                    ChangedAt = table.Column<DateTime>(type: "datetime2", nullable: false, defaultValueSql: "GETUTCDATE()"),
                    ChangedByUserId = table.Column<int>(type: "int", nullable: true),
                    Note = table.Column<string>(type: "nvarchar(1000)", maxLength: 1000, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LegalCaseStatusHistory", x => x.Id);
                    table.ForeignKey(
                        name: "FK_LegalCaseStatusHistory_LegalCases_LegalCaseId",
                        column: x => x.LegalCaseId,
                        principalSchema: "dbo",
                        principalTable: "LegalCases",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_LegalCaseStatusHistory_Users_ChangedByUserId",
                        column: x => x.ChangedByUserId,
                        principalSchema: "dbo",
                        principalTable: "Users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "GovernmentTransactionHistories",
                schema: "dbo",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    GovernmentTransactionId = table.Column<int>(type: "int", nullable: false),
                    ActionType = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: false),
                    Description = table.Column<string>(type: "nvarchar(1000)", maxLength: 1000, nullable: true),
                    PreviousValue = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: true),
                    NewValue = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: true),
                    ActionAt = table.Column<DateTime>(type: "datetime2", nullable: false, defaultValueSql: "GETUTCDATE()"),
                    ActionByUserId = table.Column<int>(type: "int", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_GovernmentTransactionHistories", x => x.Id);
                    table.ForeignKey(
                        name: "FK_GovernmentTransactionHistories_GovernmentTransactions_GovernmentTransactionId",
                        column: x => x.GovernmentTransactionId,
                        principalSchema: "dbo",
                        principalTable: "GovernmentTransactions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_GovernmentTransactionHistories_Users_ActionByUserId",
                        column: x => x.ActionByUserId,
                        principalSchema: "dbo",
                        principalTable: "Users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "LegalCaseSessionAttachments",
                schema: "dbo",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    LegalCaseSessionId = table.Column<int>(type: "int", nullable: false),
                    FileName = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: false),
                    ContentType = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: false),
                    FileBytes = table.Column<byte[]>(type: "varbinary(max)", nullable: false),
                    Notes = table.Column<string>(type: "nvarchar(512)", maxLength: 512, nullable: true),
                    IsActive = table.Column<bool>(type: "bit", nullable: false, defaultValue: true),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false, defaultValueSql: "GETUTCDATE()"),
                    CreatedByUserId = table.Column<int>(type: "int", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LegalCaseSessionAttachments", x => x.Id);
                    table.ForeignKey(
                        name: "FK_LegalCaseSessionAttachments_LegalCaseSessions_LegalCaseSessionId",
                        column: x => x.LegalCaseSessionId,
                        principalSchema: "dbo",
                        principalTable: "LegalCaseSessions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_LegalCaseSessionAttachments_Users_CreatedByUserId",
                        column: x => x.CreatedByUserId,
                        principalSchema: "dbo",
                        principalTable: "Users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "ContractAttachments",
                schema: "dbo",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    ContractId = table.Column<int>(type: "int", nullable: false),
                    FileName = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: false),
                    ContentType = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: false),
                    Bytes = table.Column<byte[]>(type: "varbinary(max)", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false, defaultValueSql: "GETUTCDATE()")
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ContractAttachments", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "Contracts",
                schema: "dbo",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    ContractNumber = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: false),
                    RenewalSequence = table.Column<int>(type: "int", nullable: false, defaultValue: 1),
                    RenewedFromContractId = table.Column<int>(type: "int", nullable: true),
                    RenewalRootContractId = table.Column<int>(type: "int", nullable: true),
                    CustomerId = table.Column<int>(type: "int", nullable: false),
                    ServiceId = table.Column<int>(type: "int", nullable: false),
                    Amount = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    VatRate = table.Column<decimal>(type: "decimal(18,2)", nullable: false, defaultValue: 15m),
                    VatAmount = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    TotalAmount = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    AdvancePayment = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    AdvancePaymentMethod = table.Column<int>(type: "int", nullable: true),
                    AdvancePaymentMethodText = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: true),
                    AdvancePaymentRef = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    AdvancePaymentDate = table.Column<DateTime>(type: "datetime2", nullable: true),
                    AdvanceReceiptNotes = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    AdvanceReceiptVoucherId = table.Column<int>(type: "int", nullable: true),
                    CycleType = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: false, defaultValue: "شهري"),
                    Installments = table.Column<int>(type: "int", nullable: false, defaultValue: 1),
                    FirstDueDate = table.Column<DateTime>(type: "date", nullable: true),
                    GraceDays = table.Column<int>(type: "int", nullable: false, defaultValue: 7),
                    AutoCarryDifferences = table.Column<bool>(type: "bit", nullable: false, defaultValue: true),
                    CountHolidaysAsNormalDays = table.Column<bool>(type: "bit", nullable: false, defaultValue: true),
                    StartDate = table.Column<DateTime>(type: "date", nullable: true),
                    EndDate = table.Column<DateTime>(type: "date", nullable: true),
                    Status = table.Column<string>(type: "nvarchar(32)", maxLength: 32, nullable: false, defaultValue: "جديد"),
                    TrackInDashboard = table.Column<bool>(type: "bit", nullable: false, defaultValue: true),
                    Notes = table.Column<string>(type: "nvarchar(1000)", maxLength: 1000, nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false, defaultValueSql: "GETUTCDATE()"),
                    UpdatedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    CreatedByUserId = table.Column<int>(type: "int", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Contracts", x => x.Id);
                    table.ForeignKey(
                        name: "FK_Contracts_Contracts_RenewalRootContractId",
                        column: x => x.RenewalRootContractId,
                        principalSchema: "dbo",
                        principalTable: "Contracts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_Contracts_Contracts_RenewedFromContractId",
                        column: x => x.RenewedFromContractId,
                        principalSchema: "dbo",
                        principalTable: "Contracts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_Contracts_Customers_CustomerId",
                        column: x => x.CustomerId,
                        principalSchema: "dbo",
                        principalTable: "Customers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_Contracts_Services_ServiceId",
                        column: x => x.ServiceId,
                        principalSchema: "dbo",
                        principalTable: "Services",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_Contracts_Users_CreatedByUserId",
                        column: x => x.CreatedByUserId,
                        principalSchema: "dbo",
                        principalTable: "Users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "PaymentTransactions",
                schema: "dbo",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    ContractId = table.Column<int>(type: "int", nullable: false),
                    SequenceNo = table.Column<int>(type: "int", nullable: false),
                    DueDate = table.Column<DateTime>(type: "datetime2", nullable: false),
                    AmountDue = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    AmountPaid = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    PaidAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    Status = table.Column<int>(type: "int", nullable: false),
                    IsCanceled = table.Column<bool>(type: "bit", nullable: false, defaultValue: false),
                    CanceledAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    CancelNote = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true),
                    Notes = table.Column<string>(type: "nvarchar(1000)", maxLength: 1000, nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false, defaultValueSql: "GETUTCDATE()"),
                    UpdatedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    CreatedByUserId = table.Column<int>(type: "int", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PaymentTransactions", x => x.Id);
                    table.ForeignKey(
                        name: "FK_PaymentTransactions_Contracts_ContractId",
                        column: x => x.ContractId,
                        principalSchema: "dbo",
                        principalTable: "Contracts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "ReceiptVouchers",
                schema: "dbo",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    ReceiptNumber = table.Column<string>(type: "nvarchar(32)", maxLength: 32, nullable: false),
                    InvoiceNumber = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: false),
                    CustomerId = table.Column<int>(type: "int", nullable: false),
                    ContractId = table.Column<int>(type: "int", nullable: true),
                    PaymentTransactionId = table.Column<int>(type: "int", nullable: true),
                    LegalCaseId = table.Column<int>(type: "int", nullable: true),
                    Amount = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    Method = table.Column<int>(type: "int", nullable: false),
                    MethodText = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: false),
                    ReceivedAt = table.Column<DateTime>(type: "datetime2", nullable: false, defaultValueSql: "GETUTCDATE()"),
                    Notes = table.Column<string>(type: "nvarchar(1000)", maxLength: 1000, nullable: true),
                    CustomerName = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    ContractNumber = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    InstallmentText = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false, defaultValueSql: "GETUTCDATE()"),
                    CreatedByUserId = table.Column<int>(type: "int", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ReceiptVouchers", x => x.Id);
                    table.ForeignKey(
                        name: "FK_ReceiptVouchers_Contracts_ContractId",
                        column: x => x.ContractId,
                        principalSchema: "dbo",
                        principalTable: "Contracts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_ReceiptVouchers_Customers_CustomerId",
                        column: x => x.CustomerId,
                        principalSchema: "dbo",
                        principalTable: "Customers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_ReceiptVouchers_LegalCases_LegalCaseId",
                        column: x => x.LegalCaseId,
                        principalSchema: "dbo",
                        principalTable: "LegalCases",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_ReceiptVouchers_PaymentTransactions_PaymentTransactionId",
                        column: x => x.PaymentTransactionId,
                        principalSchema: "dbo",
                        principalTable: "PaymentTransactions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateIndex(
                name: "IX_AuthorizedRelationTypes_IsActive",
                schema: "dbo",
                table: "AuthorizedRelationTypes",
                column: "IsActive");

            migrationBuilder.CreateIndex(
                name: "IX_AuthorizedRelationTypes_NameAr",
                schema: "dbo",
                table: "AuthorizedRelationTypes",
                column: "NameAr");

            migrationBuilder.CreateIndex(
                name: "IX_AuthorizedRelationTypes_OrderIndex",
                schema: "dbo",
                table: "AuthorizedRelationTypes",
                column: "OrderIndex");

            migrationBuilder.CreateIndex(
                name: "IX_CitiesCourts_IsActive",
                schema: "dbo",
                table: "CitiesCourts",
                column: "IsActive");

            migrationBuilder.CreateIndex(
                name: "IX_CitiesCourts_NameAr_CountryCode",
                schema: "dbo",
                table: "CitiesCourts",
                columns: new[] { "NameAr", "CountryCode" },
                unique: true,
                filter: "[CountryCode] IS NOT NULL");

            migrationBuilder.CreateIndex(
                name: "IX_ContractAttachments_ContractId",
                schema: "dbo",
                table: "ContractAttachments",
                column: "ContractId");

            migrationBuilder.CreateIndex(
                name: "IX_Contracts_AdvanceReceiptVoucherId",
                schema: "dbo",
                table: "Contracts",
                column: "AdvanceReceiptVoucherId");

            migrationBuilder.CreateIndex(
                name: "IX_Contracts_ContractNumber",
                schema: "dbo",
                table: "Contracts",
                column: "ContractNumber",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_Contracts_CreatedByUserId",
                schema: "dbo",
                table: "Contracts",
                column: "CreatedByUserId");

            migrationBuilder.CreateIndex(
                name: "IX_Contracts_CustomerId",
                schema: "dbo",
                table: "Contracts",
                column: "CustomerId");

            migrationBuilder.CreateIndex(
                name: "IX_Contracts_RenewalRootContractId_RenewalSequence",
                schema: "dbo",
                table: "Contracts",
                columns: new[] { "RenewalRootContractId", "RenewalSequence" },
                unique: true,
                filter: "[RenewalRootContractId] IS NOT NULL");

            migrationBuilder.CreateIndex(
                name: "IX_Contracts_RenewedFromContractId",
                schema: "dbo",
                table: "Contracts",
                column: "RenewedFromContractId",
                unique: true,
                filter: "[RenewedFromContractId] IS NOT NULL");

            migrationBuilder.CreateIndex(
                name: "IX_Contracts_ServiceId",
                schema: "dbo",
                table: "Contracts",
                column: "ServiceId");

            migrationBuilder.CreateIndex(
                name: "IX_Contracts_Status",
                schema: "dbo",
                table: "Contracts",
                column: "Status");

            migrationBuilder.CreateIndex(
                name: "IX_Countries_IsActive",
                schema: "dbo",
                table: "Countries",
                column: "IsActive");

            migrationBuilder.CreateIndex(
                name: "IX_Countries_Iso2",
                schema: "dbo",
                table: "Countries",
                column: "Iso2",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_Countries_Iso3",
                schema: "dbo",
                table: "Countries",
                column: "Iso3");

            migrationBuilder.CreateIndex(
                name: "IX_Countries_OrderIndex",
                schema: "dbo",
                table: "Countries",
                column: "OrderIndex");

            migrationBuilder.CreateIndex(
                name: "IX_CountryDialCodes_DialCode",
                schema: "dbo",
                table: "CountryDialCodes",
                column: "DialCode",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_CountryDialCodes_IsActive",
                schema: "dbo",
                table: "CountryDialCodes",
                column: "IsActive");

            migrationBuilder.CreateIndex(
                name: "IX_CountryDialCodes_OrderIndex",
                schema: "dbo",
                table: "CountryDialCodes",
                column: "OrderIndex");

            migrationBuilder.CreateIndex(
                name: "IX_CustomerAttachments_CustomerId",
                schema: "dbo",
                table: "CustomerAttachments",
                column: "CustomerId");

            migrationBuilder.CreateIndex(
                name: "IX_CustomerAuthorizedPersons_CustomerId",
                schema: "dbo",
                table: "CustomerAuthorizedPersons",
                column: "CustomerId");

            migrationBuilder.CreateIndex(
                name: "IX_CustomerCoLawyers_CustomerId_UserId",
                schema: "dbo",
                table: "CustomerCoLawyers",
                columns: new[] { "CustomerId", "UserId" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_CustomerCoLawyers_UserId",
                schema: "dbo",
                table: "CustomerCoLawyers",
                column: "UserId");

            migrationBuilder.CreateIndex(
                name: "IX_Customers_Code",
                schema: "dbo",
                table: "Customers",
                column: "Code",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_Customers_CreatedByUserId",
                schema: "dbo",
                table: "Customers",
                column: "CreatedByUserId");

            migrationBuilder.CreateIndex(
                name: "IX_Customers_PrimaryLawyerUserId",
                schema: "dbo",
                table: "Customers",
                column: "PrimaryLawyerUserId");

            migrationBuilder.CreateIndex(
                name: "IX_Employees_Email",
                schema: "dbo",
                table: "Employees",
                column: "Email");

            migrationBuilder.CreateIndex(
                name: "IX_Employees_FullName",
                schema: "dbo",
                table: "Employees",
                column: "FullName",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_Employees_IsActive",
                schema: "dbo",
                table: "Employees",
                column: "IsActive");

            migrationBuilder.CreateIndex(
                name: "IX_Employees_Phone",
                schema: "dbo",
                table: "Employees",
                column: "Phone",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_ExpenseVouchers_Category",
                schema: "dbo",
                table: "ExpenseVouchers",
                column: "Category");

            migrationBuilder.CreateIndex(
                name: "IX_ExpenseVouchers_CreatedByUserId",
                schema: "dbo",
                table: "ExpenseVouchers",
                column: "CreatedByUserId");

            migrationBuilder.CreateIndex(
                name: "IX_ExpenseVouchers_CustomerId",
                schema: "dbo",
                table: "ExpenseVouchers",
                column: "CustomerId");

            migrationBuilder.CreateIndex(
                name: "IX_ExpenseVouchers_EmployeeId",
                schema: "dbo",
                table: "ExpenseVouchers",
                column: "EmployeeId");

            migrationBuilder.CreateIndex(
                name: "IX_ExpenseVouchers_IsPosted",
                schema: "dbo",
                table: "ExpenseVouchers",
                column: "IsPosted");

            migrationBuilder.CreateIndex(
                name: "IX_ExpenseVouchers_LegalCaseId",
                schema: "dbo",
                table: "ExpenseVouchers",
                column: "LegalCaseId");

            migrationBuilder.CreateIndex(
                name: "IX_ExpenseVouchers_PostedAtUtc",
                schema: "dbo",
                table: "ExpenseVouchers",
                column: "PostedAtUtc");

            migrationBuilder.CreateIndex(
                name: "IX_ExpenseVouchers_PostedByUserId",
                schema: "dbo",
                table: "ExpenseVouchers",
                column: "PostedByUserId");

            migrationBuilder.CreateIndex(
                name: "IX_ExpenseVouchers_Status",
                schema: "dbo",
                table: "ExpenseVouchers",
                column: "Status");

            migrationBuilder.CreateIndex(
                name: "IX_ExpenseVouchers_VoucherDate",
                schema: "dbo",
                table: "ExpenseVouchers",
                column: "VoucherDate");

            migrationBuilder.CreateIndex(
                name: "IX_ExpenseVouchers_VoucherNo",
                schema: "dbo",
                table: "ExpenseVouchers",
                column: "VoucherNo",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_GovernmentTransactionHistories_ActionAt",
                schema: "dbo",
                table: "GovernmentTransactionHistories",
                column: "ActionAt");

            migrationBuilder.CreateIndex(
                name: "IX_GovernmentTransactionHistories_ActionByUserId",
                schema: "dbo",
                table: "GovernmentTransactionHistories",
                column: "ActionByUserId");

            migrationBuilder.CreateIndex(
                name: "IX_GovernmentTransactionHistories_GovernmentTransactionId",
                schema: "dbo",
                table: "GovernmentTransactionHistories",
                column: "GovernmentTransactionId");

            migrationBuilder.CreateIndex(
                name: "IX_GovernmentTransactions_AssignedUserId",
                schema: "dbo",
                table: "GovernmentTransactions",
                column: "AssignedUserId");

            migrationBuilder.CreateIndex(
                name: "IX_GovernmentTransactions_CreatedByUserId",
                schema: "dbo",
                table: "GovernmentTransactions",
                column: "CreatedByUserId");

            migrationBuilder.CreateIndex(
                name: "IX_GovernmentTransactions_CurrentStage",
                schema: "dbo",
                table: "GovernmentTransactions",
                column: "CurrentStage");

            migrationBuilder.CreateIndex(
                name: "IX_GovernmentTransactions_CustomerId",
                schema: "dbo",
                table: "GovernmentTransactions",
                column: "CustomerId");

            migrationBuilder.CreateIndex(
                name: "IX_GovernmentTransactions_CustomerId_CustomerSequence",
                schema: "dbo",
                table: "GovernmentTransactions",
                columns: new[] { "CustomerId", "CustomerSequence" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_GovernmentTransactions_CustomerId_IsActive",
                schema: "dbo",
                table: "GovernmentTransactions",
                columns: new[] { "CustomerId", "IsActive" });

            migrationBuilder.CreateIndex(
                name: "IX_GovernmentTransactions_DueDate",
                schema: "dbo",
                table: "GovernmentTransactions",
                column: "DueDate");

            migrationBuilder.CreateIndex(
                name: "IX_GovernmentTransactions_LegalCaseId",
                schema: "dbo",
                table: "GovernmentTransactions",
                column: "LegalCaseId");

            migrationBuilder.CreateIndex(
                name: "IX_GovernmentTransactions_Status",
                schema: "dbo",
                table: "GovernmentTransactions",
                column: "Status");

            migrationBuilder.CreateIndex(
                name: "IX_GovernmentTransactions_TransactionDate",
                schema: "dbo",
                table: "GovernmentTransactions",
                column: "TransactionDate");

            migrationBuilder.CreateIndex(
                name: "IX_GovernmentTransactions_TransactionNumber",
                schema: "dbo",
                table: "GovernmentTransactions",
                column: "TransactionNumber");

            migrationBuilder.CreateIndex(
                name: "IX_IdentityAttachments_IdentitySettingsId",
                schema: "dbo",
                table: "IdentityAttachments",
                column: "IdentitySettingsId");

            migrationBuilder.CreateIndex(
                name: "IX_IdentityAttachments_IsActive",
                schema: "dbo",
                table: "IdentityAttachments",
                column: "IsActive");

            migrationBuilder.CreateIndex(
                name: "IX_IdentitySettings_IsActive",
                schema: "dbo",
                table: "IdentitySettings",
                column: "IsActive");

            migrationBuilder.CreateIndex(
                name: "IX_LegalCaseAttachments_CreatedAtUtc",
                schema: "dbo",
                table: "LegalCaseAttachments",
                column: "CreatedAtUtc");

            migrationBuilder.CreateIndex(
                name: "IX_LegalCaseAttachments_CreatedByUserId",
                schema: "dbo",
                table: "LegalCaseAttachments",
                column: "CreatedByUserId");

            migrationBuilder.CreateIndex(
                name: "IX_LegalCaseAttachments_LegalCaseId",
                schema: "dbo",
                table: "LegalCaseAttachments",
                column: "LegalCaseId");

            migrationBuilder.CreateIndex(
                name: "IX_LegalCaseDeadlines_DueDate",
                schema: "dbo",
                table: "LegalCaseDeadlines",
                column: "DueDate");

            migrationBuilder.CreateIndex(
                name: "IX_LegalCaseDeadlines_IsHandled",
                schema: "dbo",
                table: "LegalCaseDeadlines",
                column: "IsHandled");

            migrationBuilder.CreateIndex(
                name: "IX_LegalCaseDeadlines_LegalCaseId",
                schema: "dbo",
                table: "LegalCaseDeadlines",
                column: "LegalCaseId");

            migrationBuilder.CreateIndex(
                name: "IX_LegalCases_CaseNumber",
                schema: "dbo",
                table: "LegalCases",
                column: "CaseNumber",
                unique: true,
                filter: "[CaseNumber] IS NOT NULL AND [CaseNumber] <> N''");

            migrationBuilder.CreateIndex(
                name: "IX_LegalCases_Court",
                schema: "dbo",
                table: "LegalCases",
                column: "Court");

            migrationBuilder.CreateIndex(
                name: "IX_LegalCases_CreatedByUserId",
                schema: "dbo",
                table: "LegalCases",
                column: "CreatedByUserId");

            migrationBuilder.CreateIndex(
                name: "IX_LegalCases_CustomerId",
                schema: "dbo",
                table: "LegalCases",
                column: "CustomerId");

            migrationBuilder.CreateIndex(
                name: "IX_LegalCases_FollowUpSnoozedUntil",
                schema: "dbo",
                table: "LegalCases",
                column: "FollowUpSnoozedUntil");

            migrationBuilder.CreateIndex(
                name: "IX_LegalCases_IsActive",
                schema: "dbo",
                table: "LegalCases",
                column: "IsActive");

            migrationBuilder.CreateIndex(
                name: "IX_LegalCases_IsFollowUpHidden",
                schema: "dbo",
                table: "LegalCases",
                column: "IsFollowUpHidden");

            migrationBuilder.CreateIndex(
                name: "IX_LegalCases_PrimaryLawyerUserId",
                schema: "dbo",
                table: "LegalCases",
                column: "PrimaryLawyerUserId");

            migrationBuilder.CreateIndex(
                name: "IX_LegalCases_PrimaryPowerOfAttorneyId",
                schema: "dbo",
                table: "LegalCases",
                column: "PrimaryPowerOfAttorneyId");

            migrationBuilder.CreateIndex(
                name: "IX_LegalCases_Status",
                schema: "dbo",
                table: "LegalCases",
                column: "Status");

            migrationBuilder.CreateIndex(
                name: "IX_LegalCaseSessionAttachments_CreatedAt",
                schema: "dbo",
                table: "LegalCaseSessionAttachments",
                column: "CreatedAt");

            migrationBuilder.CreateIndex(
                name: "IX_LegalCaseSessionAttachments_CreatedByUserId",
                schema: "dbo",
                table: "LegalCaseSessionAttachments",
                column: "CreatedByUserId");

            migrationBuilder.CreateIndex(
                name: "IX_LegalCaseSessionAttachments_IsActive",
                schema: "dbo",
                table: "LegalCaseSessionAttachments",
                column: "IsActive");

            migrationBuilder.CreateIndex(
                name: "IX_LegalCaseSessionAttachments_LegalCaseSessionId",
                schema: "dbo",
                table: "LegalCaseSessionAttachments",
                column: "LegalCaseSessionId");

            migrationBuilder.CreateIndex(
                name: "IX_LegalCaseSessions_AttendingLawyerUserId",
                schema: "dbo",
                table: "LegalCaseSessions",
                column: "AttendingLawyerUserId");

            migrationBuilder.CreateIndex(
                name: "IX_LegalCaseSessions_CreatedAt",
                schema: "dbo",
                table: "LegalCaseSessions",
                column: "CreatedAt");

            migrationBuilder.CreateIndex(
                name: "IX_LegalCaseSessions_CreatedByUserId",
                schema: "dbo",
                table: "LegalCaseSessions",
                column: "CreatedByUserId");

            migrationBuilder.CreateIndex(
                name: "IX_LegalCaseSessions_IsNextSessionDatePending",
                schema: "dbo",
                table: "LegalCaseSessions",
                column: "IsNextSessionDatePending");

            migrationBuilder.CreateIndex(
                name: "IX_LegalCaseSessions_LegalCaseId",
                schema: "dbo",
                table: "LegalCaseSessions",
                column: "LegalCaseId");

            migrationBuilder.CreateIndex(
                name: "IX_LegalCaseSessions_NextAttendingLawyerUserId",
                schema: "dbo",
                table: "LegalCaseSessions",
                column: "NextAttendingLawyerUserId");

            migrationBuilder.CreateIndex(
                name: "IX_LegalCaseSessions_NextSessionDate",
                schema: "dbo",
                table: "LegalCaseSessions",
                column: "NextSessionDate");

            migrationBuilder.CreateIndex(
                name: "IX_LegalCaseSessions_SessionDate",
                schema: "dbo",
                table: "LegalCaseSessions",
                column: "SessionDate");

            migrationBuilder.CreateIndex(
                name: "IX_LegalCaseStatusHistory_ChangedAt",
                schema: "dbo",
                table: "LegalCaseStatusHistory",
                column: "ChangedAt");

            migrationBuilder.CreateIndex(
                name: "IX_LegalCaseStatusHistory_ChangedByUserId",
                schema: "dbo",
                table: "LegalCaseStatusHistory",
                column: "ChangedByUserId");

            migrationBuilder.CreateIndex(
                name: "IX_LegalCaseStatusHistory_LegalCaseId",
                schema: "dbo",
                table: "LegalCaseStatusHistory",
                column: "LegalCaseId");

            migrationBuilder.CreateIndex(
                name: "IX_LegalCaseStatusHistory_Status",
                schema: "dbo",
                table: "LegalCaseStatusHistory",
                column: "Status");

            migrationBuilder.CreateIndex(
                name: "IX_Nationalities_IsActive",
                schema: "dbo",
                table: "Nationalities",
                column: "IsActive");

            migrationBuilder.CreateIndex(
                name: "IX_Nationalities_Iso2",
                schema: "dbo",
                table: "Nationalities",
                column: "Iso2");

            migrationBuilder.CreateIndex(
                name: "IX_Nationalities_OrderIndex",
                schema: "dbo",
                table: "Nationalities",
                column: "OrderIndex");

            migrationBuilder.CreateIndex(
                name: "IX_PaymentTransactions_ContractId",
                schema: "dbo",
                table: "PaymentTransactions",
                column: "ContractId");

            migrationBuilder.CreateIndex(
                name: "IX_PaymentTransactions_ContractId_SequenceNo",
                schema: "dbo",
                table: "PaymentTransactions",
                columns: new[] { "ContractId", "SequenceNo" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_PaymentTransactions_DueDate",
                schema: "dbo",
                table: "PaymentTransactions",
                column: "DueDate");

            migrationBuilder.CreateIndex(
                name: "IX_PaymentTransactions_IsCanceled",
                schema: "dbo",
                table: "PaymentTransactions",
                column: "IsCanceled");

            migrationBuilder.CreateIndex(
                name: "IX_PayrollRunLines_EmployeeId",
                schema: "dbo",
                table: "PayrollRunLines",
                column: "EmployeeId");

            migrationBuilder.CreateIndex(
                name: "IX_PayrollRunLines_PayrollRunId",
                schema: "dbo",
                table: "PayrollRunLines",
                column: "PayrollRunId");

            migrationBuilder.CreateIndex(
                name: "IX_PayrollRunLines_PayrollRunId_EmployeeId",
                schema: "dbo",
                table: "PayrollRunLines",
                columns: new[] { "PayrollRunId", "EmployeeId" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_PayrollRuns_IsPosted",
                schema: "dbo",
                table: "PayrollRuns",
                column: "IsPosted");

            migrationBuilder.CreateIndex(
                name: "IX_PayrollRuns_RunDate",
                schema: "dbo",
                table: "PayrollRuns",
                column: "RunDate");

            migrationBuilder.CreateIndex(
                name: "IX_PayrollRuns_RunMonth",
                schema: "dbo",
                table: "PayrollRuns",
                column: "RunMonth");

            migrationBuilder.CreateIndex(
                name: "IX_PayrollRuns_RunYear",
                schema: "dbo",
                table: "PayrollRuns",
                column: "RunYear");

            migrationBuilder.CreateIndex(
                name: "IX_Permissions_Key",
                schema: "dbo",
                table: "Permissions",
                column: "Key",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_PowerOfAttorneyAttachments_PowerOfAttorneyId",
                schema: "dbo",
                table: "PowerOfAttorneyAttachments",
                column: "PowerOfAttorneyId");

            migrationBuilder.CreateIndex(
                name: "IX_PowersOfAttorney_CustomerId",
                schema: "dbo",
                table: "PowersOfAttorney",
                column: "CustomerId");

            migrationBuilder.CreateIndex(
                name: "IX_PowersOfAttorney_IsActive",
                schema: "dbo",
                table: "PowersOfAttorney",
                column: "IsActive");

            migrationBuilder.CreateIndex(
                name: "IX_PowersOfAttorney_PowerNumber",
                schema: "dbo",
                table: "PowersOfAttorney",
                column: "PowerNumber",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_PowersOfAttorney_Status",
                schema: "dbo",
                table: "PowersOfAttorney",
                column: "Status");

            migrationBuilder.CreateIndex(
                name: "IX_ReceiptVouchers_ContractId",
                schema: "dbo",
                table: "ReceiptVouchers",
                column: "ContractId");

            migrationBuilder.CreateIndex(
                name: "IX_ReceiptVouchers_CustomerId",
                schema: "dbo",
                table: "ReceiptVouchers",
                column: "CustomerId");

            migrationBuilder.CreateIndex(
                name: "IX_ReceiptVouchers_InvoiceNumber",
                schema: "dbo",
                table: "ReceiptVouchers",
                column: "InvoiceNumber");

            migrationBuilder.CreateIndex(
                name: "IX_ReceiptVouchers_LegalCaseId",
                schema: "dbo",
                table: "ReceiptVouchers",
                column: "LegalCaseId");

            migrationBuilder.CreateIndex(
                name: "IX_ReceiptVouchers_Method",
                schema: "dbo",
                table: "ReceiptVouchers",
                column: "Method");

            migrationBuilder.CreateIndex(
                name: "IX_ReceiptVouchers_PaymentTransactionId",
                schema: "dbo",
                table: "ReceiptVouchers",
                column: "PaymentTransactionId");

            migrationBuilder.CreateIndex(
                name: "IX_ReceiptVouchers_ReceiptNumber",
                schema: "dbo",
                table: "ReceiptVouchers",
                column: "ReceiptNumber",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_ReceiptVouchers_ReceivedAt",
                schema: "dbo",
                table: "ReceiptVouchers",
                column: "ReceivedAt");

            migrationBuilder.CreateIndex(
                name: "IX_RolePermissions_PermissionId",
                schema: "dbo",
                table: "RolePermissions",
                column: "PermissionId");

            migrationBuilder.CreateIndex(
                name: "IX_Roles_Name",
                schema: "dbo",
                table: "Roles",
                column: "Name",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_Services_IsActive",
                schema: "dbo",
                table: "Services",
                column: "IsActive");

            migrationBuilder.CreateIndex(
                name: "IX_Services_OrderIndex",
                schema: "dbo",
                table: "Services",
                column: "OrderIndex");

            migrationBuilder.CreateIndex(
                name: "IX_Services_ServiceName",
                schema: "dbo",
                table: "Services",
                column: "ServiceName",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_TeamMembers_IsActive",
                schema: "dbo",
                table: "TeamMembers",
                column: "IsActive");

            migrationBuilder.CreateIndex(
                name: "IX_TeamMembers_TeamId_IsLead",
                schema: "dbo",
                table: "TeamMembers",
                columns: new[] { "TeamId", "IsLead" });

            migrationBuilder.CreateIndex(
                name: "IX_TeamMembers_UserId",
                schema: "dbo",
                table: "TeamMembers",
                column: "UserId");

            migrationBuilder.CreateIndex(
                name: "IX_Teams_IsActive",
                schema: "dbo",
                table: "Teams",
                column: "IsActive");

            migrationBuilder.CreateIndex(
                name: "IX_Teams_Name",
                schema: "dbo",
                table: "Teams",
                column: "Name",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_UserRoles_RoleId",
                schema: "dbo",
                table: "UserRoles",
                column: "RoleId");

            migrationBuilder.CreateIndex(
                name: "IX_Users_Email",
                schema: "dbo",
                table: "Users",
                column: "Email",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_Users_IsActive_IsSystem",
                schema: "dbo",
                table: "Users",
                columns: new[] { "IsActive", "IsSystem" });

            migrationBuilder.CreateIndex(
                name: "IX_Users_Phone",
                schema: "dbo",
                table: "Users",
                column: "Phone");

            migrationBuilder.CreateIndex(
                name: "IX_Users_Username",
                schema: "dbo",
                table: "Users",
                column: "Username",
                unique: true);

            migrationBuilder.AddForeignKey(
                name: "FK_ContractAttachments_Contracts_ContractId",
                schema: "dbo",
                table: "ContractAttachments",
                column: "ContractId",
                principalSchema: "dbo",
                principalTable: "Contracts",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_Contracts_ReceiptVouchers_AdvanceReceiptVoucherId",
                schema: "dbo",
                table: "Contracts",
                column: "AdvanceReceiptVoucherId",
                principalSchema: "dbo",
                principalTable: "ReceiptVouchers",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropForeignKey(
                name: "FK_PaymentTransactions_Contracts_ContractId",
                schema: "dbo",
                table: "PaymentTransactions");

            migrationBuilder.DropForeignKey(
                name: "FK_ReceiptVouchers_Contracts_ContractId",
                schema: "dbo",
                table: "ReceiptVouchers");

            migrationBuilder.DropTable(
                name: "AuthorizedRelationTypes",
                schema: "dbo");

            migrationBuilder.DropTable(
                name: "CitiesCourts",
                schema: "dbo");

            migrationBuilder.DropTable(
                name: "ContractAttachments",
                schema: "dbo");

            migrationBuilder.DropTable(
                name: "Countries",
                schema: "dbo");

            migrationBuilder.DropTable(
                name: "CountryDialCodes",
                schema: "dbo");

            migrationBuilder.DropTable(
                name: "CustomerAttachments",
                schema: "dbo");

            migrationBuilder.DropTable(
                name: "CustomerAuthorizedPersons",
                schema: "dbo");

            migrationBuilder.DropTable(
                name: "CustomerCoLawyers",
                schema: "dbo");

            migrationBuilder.DropTable(
                name: "CustomerNumberingSettings",
                schema: "dbo");

            migrationBuilder.DropTable(
                name: "CustomerTypes",
                schema: "dbo");

            migrationBuilder.DropTable(
                name: "ExpenseVouchers",
                schema: "dbo");

            migrationBuilder.DropTable(
                name: "GovernmentTransactionHistories",
                schema: "dbo");

            migrationBuilder.DropTable(
                name: "IdentityAttachments",
                schema: "dbo");

            migrationBuilder.DropTable(
                name: "LegalCaseAttachments",
                schema: "dbo");

            migrationBuilder.DropTable(
                name: "LegalCaseDeadlines",
                schema: "dbo");

            migrationBuilder.DropTable(
                name: "LegalCaseSessionAttachments",
                schema: "dbo");

            migrationBuilder.DropTable(
                name: "LegalCaseStatusHistory",
                schema: "dbo");

            migrationBuilder.DropTable(
                name: "Nationalities",
                schema: "dbo");

            migrationBuilder.DropTable(
                name: "PayrollRunLines",
                schema: "dbo");

            migrationBuilder.DropTable(
                name: "PowerOfAttorneyAttachments",
                schema: "dbo");

            migrationBuilder.DropTable(
                name: "RolePermissions",
                schema: "dbo");

            migrationBuilder.DropTable(
                name: "TeamMembers",
                schema: "dbo");

            migrationBuilder.DropTable(
                name: "UserRoles",
                schema: "dbo");

            migrationBuilder.DropTable(
                name: "GovernmentTransactions",
                schema: "dbo");

            migrationBuilder.DropTable(
                name: "IdentitySettings",
                schema: "dbo");

            migrationBuilder.DropTable(
                name: "LegalCaseSessions",
                schema: "dbo");

            migrationBuilder.DropTable(
                name: "Employees",
                schema: "dbo");

            migrationBuilder.DropTable(
                name: "PayrollRuns",
                schema: "dbo");

            migrationBuilder.DropTable(
                name: "Permissions",
                schema: "dbo");

            migrationBuilder.DropTable(
                name: "Teams",
                schema: "dbo");

            migrationBuilder.DropTable(
                name: "Roles",
                schema: "dbo");

            migrationBuilder.DropTable(
                name: "Contracts",
                schema: "dbo");

            migrationBuilder.DropTable(
                name: "ReceiptVouchers",
                schema: "dbo");

            migrationBuilder.DropTable(
                name: "Services",
                schema: "dbo");

            migrationBuilder.DropTable(
                name: "LegalCases",
                schema: "dbo");

            migrationBuilder.DropTable(
                name: "PaymentTransactions",
                schema: "dbo");

            migrationBuilder.DropTable(
                name: "PowersOfAttorney",
                schema: "dbo");

            migrationBuilder.DropTable(
                name: "Customers",
                schema: "dbo");

            migrationBuilder.DropTable(
                name: "Users",
                schema: "dbo");
        }
    }
}
