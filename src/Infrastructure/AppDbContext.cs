/*
 * Builds the Entity Framework Core model for the whole application in one OnModelCreating pass. It
 * first decides whether the store is SQLite or SQL Server and derives the matching SQL for
 * timestamp defaults. It then configures each entity in turn with its table, keys, column sizes,
 * indexes, defaults and foreign keys. The provider flag and the two default-SQL strings are
 * computed once and captured by every entity lambda, so every table gets defaults and filter
 * syntax for the same engine. Delete rules decide which rows go with a parent: attachments,
 * messages, history and schedule lines cascade, while links to users, customers, contracts and
 * accounts are mostly restricted, so a referenced row must be cleared before its parent can be
 * deleted.
 */
using Microsoft.EntityFrameworkCore;
using IxreNor.Entities;
using IxreNor.Infrastructure.Runtime;

namespace IxreNor.Infrastructure;

public partial class AppDbContext : DbContext
{
	/// <summary>
	/// EF Core calls this when it first needs the model. Under its default model caching this
	/// happens once per context type, so the provider decision made here holds for every later
	/// context instance in the process.
	/// </summary>
	protected override void OnModelCreating(ModelBuilder modelBuilder)
	{
		// Runs the base configuration first so that the explicit settings below take precedence
		// over it.
		base.OnModelCreating(modelBuilder);

		// The store counts as SQLite when the active provider reports the SQLite provider name,
		// compared without regard to case; only when no provider is known does the runtime edition
		// flag decide. Every provider-specific choice below reads this one value.
		var isSqlite = Database.ProviderName is { } providerName
			? string.Equals(providerName, "Microsoft.EntityFrameworkCore.Sqlite", StringComparison.OrdinalIgnoreCase)
			: AppRuntimeOptions.IsSqliteEdition;

		// Store default for timestamp columns. On SQL Server, GETUTCDATE() returns UTC. On SQLite,
		// CURRENT_TIMESTAMP also returns UTC, as text. EF leaves a column to this default only
		// when the CLR value is still the type's default, so a value set in code wins.
		var nowSql = isSqlite ? "CURRENT_TIMESTAMP" : "GETUTCDATE()";
		// Differs from nowSql only on SQL Server, where GETDATE() returns server-local time.
		// Example: a row inserted at 01:00 UTC on a server at UTC+3 gets CreatedAt 01:00 from
		// nowSql but RegistrationDate 04:00 from this value; on SQLite both read 01:00.
		var dateSql = isSqlite ? "CURRENT_TIMESTAMP" : "GETDATE()";

		// SQLite has no schemas, so dbo is set only for SQL Server, where every table that does
		// not name its own schema lands in it.
		if (!isSqlite)
		{
			modelBuilder.HasDefaultSchema("dbo");
		}

		// Every LINQ query over users, including users reached through Include, passes through the
		// IsSystem query filter at the end of this block; a query must call IgnoreQueryFilters to
		// see system accounts.
		modelBuilder.Entity<User>(b =>
		{
			// Unique indexes reject a second user with the same Username or Email. Phone is
			// indexed for lookup only, so two users may share a number.
			b.HasIndex(u => u.Username).IsUnique();
			b.HasIndex(u => u.Email).IsUnique();
			b.HasIndex(u => u.Phone);
			// تسريع: قوائم النشطين غير النظاميين.
			b.HasIndex(u => new { u.IsActive, u.IsSystem });
			// These lengths become column sizes. SQL Server refuses to save a longer value, while
			// SQLite does not enforce the limit.
			b.Property(u => u.Username).IsRequired().HasMaxLength(64);
			b.Property(u => u.FullName).IsRequired().HasMaxLength(200);
			b.Property(u => u.Phone).HasMaxLength(32);
			b.Property(u => u.Email).IsRequired().HasMaxLength(254);
			b.Property(u => u.PasswordHash).IsRequired();
			b.Property(u => u.Salt).IsRequired();
			b.Property(u => u.CreatedAt).HasDefaultValueSql(nowSql);
			// سياسة ثابتة: لا تُعرض حسابات النظام في القوائم المعتادة.
			b.HasQueryFilter(u => !u.IsSystem);
		});

		modelBuilder.Entity<Role>(b =>
		{
			// Role names are unique, so a role can be found by name.
			b.HasIndex(r => r.Name).IsUnique();
			b.Property(r => r.Name).IsRequired().HasMaxLength(64);
			b.Property(r => r.Description).HasMaxLength(256);
		});

		modelBuilder.Entity<Permission>(b =>
		{
			// The permission Key is the unique identifier; DisplayName, Category and Action are
			// descriptive and may repeat.
			b.HasIndex(p => p.Key).IsUnique();
			b.Property(p => p.Key).IsRequired().HasMaxLength(128);
			b.Property(p => p.DisplayName).IsRequired().HasMaxLength(128);
			b.Property(p => p.Category).IsRequired().HasMaxLength(64);
			b.Property(p => p.Action).IsRequired().HasMaxLength(32);
			b.Property(p => p.Description).HasMaxLength(256);
		});

		modelBuilder.Entity<UserRole>(b =>
		{
			// The composite key makes a user hold a given role at most once; adding user 3 to role
			// 2 a second time fails on the key.
			b.HasKey(ur => new { ur.UserId, ur.RoleId });

			// Deleting a user removes only that user's role links; the roles themselves remain.
			b.HasOne(ur => ur.User)
				.WithMany(u => u.UserRoles)
				.HasForeignKey(ur => ur.UserId)
				.OnDelete(DeleteBehavior.Cascade);

			// Deleting a role removes its assignments; the users remain.
			b.HasOne(ur => ur.Role)
				.WithMany(r => r.UserRoles)
				.HasForeignKey(ur => ur.RoleId)
				.OnDelete(DeleteBehavior.Cascade);
		});

		modelBuilder.Entity<RolePermission>(b =>
		{
			// The composite key allows one grant per role and permission pair.
			b.HasKey(rp => new { rp.RoleId, rp.PermissionId });

			b.HasOne(rp => rp.Role)
				.WithMany(r => r.RolePermissions)
				.HasForeignKey(rp => rp.RoleId)
				.OnDelete(DeleteBehavior.Cascade);

			// Deleting either a role or a permission removes the grant rows between them and
			// nothing else.
			b.HasOne(rp => rp.Permission)
				.WithMany(p => p.RolePermissions)
				.HasForeignKey(rp => rp.PermissionId)
				.OnDelete(DeleteBehavior.Cascade);
		});

		// ----- Teams & tasks -----
		modelBuilder.Entity<Team>(b =>
		{
			// Team names are unique; IsActive is indexed for filtering active teams.
			b.HasIndex(t => t.Name).IsUnique();
			b.Property(t => t.Name).IsRequired().HasMaxLength(150);
			b.Property(t => t.Description).HasMaxLength(500);
			b.HasIndex(t => t.IsActive);
		});

		modelBuilder.Entity<TeamMember>(b =>
		{
			// The composite key allows one membership per team and user pair.
			b.HasKey(tm => new { tm.TeamId, tm.UserId });

			// The key leads with TeamId, so queries by user alone need this separate index.
			b.HasIndex(tm => tm.UserId);
			// Supports finding the lead members of a team.
			b.HasIndex(tm => new { tm.TeamId, tm.IsLead });
			b.HasIndex(tm => tm.IsActive);

			b.Property(tm => tm.JoinedAt).HasDefaultValueSql(nowSql);
			// New memberships start active unless the row supplies a value.
			b.Property(tm => tm.IsActive).HasDefaultValue(true);

			// Restrict on both sides: a team or user with membership rows cannot be deleted until
			// those rows are removed.
			b.HasOne(tm => tm.Team)
				.WithMany(t => t.Members)
				.HasForeignKey(tm => tm.TeamId)
				.OnDelete(DeleteBehavior.Restrict);

			b.HasOne(tm => tm.User)
				.WithMany(u => u.TeamMemberships)
				.HasForeignKey(tm => tm.UserId)
				.OnDelete(DeleteBehavior.Restrict);
		});

		modelBuilder.Entity<InternalTask>(b =>
		{
			// Table names are given explicitly. On SQL Server the dbo schema is named as well,
			// which matches the default schema set above.
			if (isSqlite)
			{
				b.ToTable("InternalTasks");
			}
			else
			{
				b.ToTable("InternalTasks", "dbo");
			}

			b.HasKey(t => t.Id);

			// Supports listing the tasks a user created, ordered by creation time.
			b.HasIndex(t => new { t.CreatedByUserId, t.CreatedAt });
			b.HasIndex(t => new { t.Status, t.IsArchived });

			b.Property(t => t.Title).IsRequired().HasMaxLength(220);
			// Priority and Status are free text with the defaults "Normal" and "Open", so code
			// that compares them must use exactly these strings.
			b.Property(t => t.Priority).IsRequired().HasMaxLength(32).HasDefaultValue("Normal");
			b.Property(t => t.Status).IsRequired().HasMaxLength(32).HasDefaultValue("Open");
			b.Property(t => t.CreatedAt).HasDefaultValueSql(nowSql);
			b.Property(t => t.IsArchived).HasDefaultValue(false);

			// Both user links are one-way, with no collection on User, and restricted, so a user
			// who created or completed a task cannot be deleted.
			b.HasOne(t => t.CreatedByUser)
				.WithMany()
				.HasForeignKey(t => t.CreatedByUserId)
				.OnDelete(DeleteBehavior.Restrict);

			b.HasOne(t => t.CompletedByUser)
				.WithMany()
				.HasForeignKey(t => t.CompletedByUserId)
				.OnDelete(DeleteBehavior.Restrict);
		});

		modelBuilder.Entity<InternalTaskRecipient>(b =>
		{
			if (isSqlite)
			{
				b.ToTable("InternalTaskRecipients");
			}
			else
			{
				b.ToTable("InternalTaskRecipients", "dbo");
			}

			b.HasKey(r => r.Id);

			// The two recipient indexes serve per-user inbox queries by status and by unread state
			// through ReadAt.
			b.HasIndex(r => new { r.RecipientUserId, r.Status });
			b.HasIndex(r => new { r.RecipientUserId, r.ReadAt });
			// Each task has at most one recipient row per user; assigning user 4 to task 9 twice
			// fails on this index.
			b.HasIndex(r => new { r.InternalTaskId, r.RecipientUserId }).IsUnique();

			b.Property(r => r.Status).IsRequired().HasMaxLength(32).HasDefaultValue("Open");
			b.Property(r => r.AssignedAt).HasDefaultValueSql(nowSql);
			b.Property(r => r.NotificationEmailError).HasMaxLength(1000);

			// Deleting a task removes its recipient rows. The message, attachment and notification
			// rules below cascade the same way, so one task delete clears all of its rows.
			b.HasOne(r => r.InternalTask)
				.WithMany(t => t.Recipients)
				.HasForeignKey(r => r.InternalTaskId)
				.OnDelete(DeleteBehavior.Cascade);

			// A user who is a recipient of any task cannot be deleted.
			b.HasOne(r => r.RecipientUser)
				.WithMany()
				.HasForeignKey(r => r.RecipientUserId)
				.OnDelete(DeleteBehavior.Restrict);
		});

		modelBuilder.Entity<InternalTaskMessage>(b =>
		{
			if (isSqlite)
			{
				b.ToTable("InternalTaskMessages");
			}
			else
			{
				b.ToTable("InternalTaskMessages", "dbo");
			}

			b.HasKey(m => m.Id);

			// Supports reading a task's messages in time order.
			b.HasIndex(m => new { m.InternalTaskId, m.CreatedAt });

			b.Property(m => m.Body).IsRequired();
			// Scope defaults to "CreatorOnly" when the insert leaves it to the store.
			b.Property(m => m.Scope).IsRequired().HasMaxLength(32).HasDefaultValue("CreatorOnly");
			b.Property(m => m.CreatedAt).HasDefaultValueSql(nowSql);

			b.HasOne(m => m.InternalTask)
				.WithMany(t => t.Messages)
				.HasForeignKey(m => m.InternalTaskId)
				.OnDelete(DeleteBehavior.Cascade);

			// A user who has sent any task message cannot be deleted.
			b.HasOne(m => m.SenderUser)
				.WithMany()
				.HasForeignKey(m => m.SenderUserId)
				.OnDelete(DeleteBehavior.Restrict);
		});

		modelBuilder.Entity<InternalTaskMessageAttachment>(b =>
		{
			if (isSqlite)
			{
				b.ToTable("InternalTaskMessageAttachments");
			}
			else
			{
				b.ToTable("InternalTaskMessageAttachments", "dbo");
			}

			b.HasKey(a => a.Id);

			b.HasIndex(a => a.InternalTaskMessageId);

			b.Property(a => a.FileName).IsRequired().HasMaxLength(260);
			b.Property(a => a.ContentType).IsRequired().HasMaxLength(120);
			// The whole file is stored in the row. Required rules out null only, so a zero-length
			// array still passes.
			b.Property(a => a.FileBytes).IsRequired();
			b.Property(a => a.CreatedAt).HasDefaultValueSql(nowSql);

			// Attachments go with their message, and so, through the message rule, with the task.
			b.HasOne(a => a.InternalTaskMessage)
				.WithMany(m => m.Attachments)
				.HasForeignKey(a => a.InternalTaskMessageId)
				.OnDelete(DeleteBehavior.Cascade);
		});

		modelBuilder.Entity<InternalTaskNotification>(b =>
		{
			if (isSqlite)
			{
				b.ToTable("InternalTaskNotifications");
			}
			else
			{
				b.ToTable("InternalTaskNotifications", "dbo");
			}

			b.HasKey(n => n.Id);

			// Supports listing a user's unread notifications, where ReadAt is empty.
			b.HasIndex(n => new { n.UserId, n.ReadAt });
			// This index is not unique, so the same user may have several notifications for one
			// task.
			b.HasIndex(n => new { n.InternalTaskId, n.UserId });

			b.Property(n => n.Kind).IsRequired().HasMaxLength(32);
			b.Property(n => n.Message).IsRequired().HasMaxLength(500);
			b.Property(n => n.CreatedAt).HasDefaultValueSql(nowSql);

			// Notifications go with their task, but a user who has notifications cannot be
			// deleted.
			b.HasOne(n => n.InternalTask)
				.WithMany(t => t.Notifications)
				.HasForeignKey(n => n.InternalTaskId)
				.OnDelete(DeleteBehavior.Cascade);

			b.HasOne(n => n.User)
				.WithMany()
				.HasForeignKey(n => n.UserId)
				.OnDelete(DeleteBehavior.Restrict);
		});

		// ----- Identity settings & attachments -----
		modelBuilder.Entity<IdentitySettings>(b =>
		{
			// Only column sizes are set on the identity settings; whether each column is required
			// follows the property types.
			b.Property(s => s.ArabicName).HasMaxLength(256);
			b.Property(s => s.EnglishName).HasMaxLength(256);
			b.Property(s => s.RegistryNumber).HasMaxLength(64);
			b.Property(s => s.ManagerName).HasMaxLength(128);
			b.Property(s => s.FoundedOnHijriDisplay).HasMaxLength(64);
			b.Property(s => s.Phone).HasMaxLength(32);
			b.Property(s => s.Mobile).HasMaxLength(32);
			b.Property(s => s.Email).HasMaxLength(128);
			b.Property(s => s.WebsiteUrl).HasMaxLength(256);
			b.Property(s => s.BuildingNumber).HasMaxLength(10);
			b.Property(s => s.AdditionalNumber).HasMaxLength(10);
			b.Property(s => s.StreetName).HasMaxLength(128);
			b.Property(s => s.UnitNumber).HasMaxLength(16);
			b.Property(s => s.District).HasMaxLength(128);
			b.Property(s => s.City).HasMaxLength(128);
			b.Property(s => s.PostalCode).HasMaxLength(10);

			b.Property(s => s.TwitterUrl).HasMaxLength(256);
			b.Property(s => s.FacebookUrl).HasMaxLength(256);
			b.Property(s => s.LinkedInUrl).HasMaxLength(256);
			b.Property(s => s.YouTubeUrl).HasMaxLength(256);
			b.Property(s => s.InstagramUrl).HasMaxLength(256);
			b.Property(s => s.TelegramUrl).HasMaxLength(256);
			b.Property(s => s.TikTokUrl).HasMaxLength(256);
			// The WhatsApp link is capped at 64 characters, far below the 256 allowed for the
			// other links.
			b.Property(s => s.WhatsAppUrl).HasMaxLength(64);

			b.Property(s => s.UnifiedContactUrl).HasMaxLength(256);

			b.Property(s => s.LogoFileName).HasMaxLength(256);
			b.Property(s => s.LogoContentType).HasMaxLength(64);
			b.Property(s => s.SealFileName).HasMaxLength(256);
			b.Property(s => s.SealContentType).HasMaxLength(64);

			// IsActive is indexed for finding the active settings row.
			b.HasIndex(s => s.IsActive);
		});

		modelBuilder.Entity<IdentityAttachment>(b =>
		{
			b.HasKey(a => a.Id);
			// An identity attachment needs a name, content type, category and file bytes; Notes is
			// the only optional text.
			b.Property(a => a.FileName).IsRequired().HasMaxLength(256);
			b.Property(a => a.ContentType).IsRequired().HasMaxLength(128);
			b.Property(a => a.Category).IsRequired().HasMaxLength(64);
			b.Property(a => a.Notes).HasMaxLength(512);
			b.Property(a => a.FileBytes).IsRequired();

			b.HasIndex(a => a.IdentitySettingsId);
			b.HasIndex(a => a.IsActive);

			// Deleting an identity settings row removes its attachments; there is no inverse
			// collection on the settings.
			b.HasOne(a => a.IdentitySettings)
				.WithMany()
				.HasForeignKey(a => a.IdentitySettingsId)
				.OnDelete(DeleteBehavior.Cascade);
		});

		// ----- Lookup data -----
		modelBuilder.Entity<City>(b =>
		{
			b.ToTable("CitiesCourts");
			b.HasKey(c => c.Id);
			b.Property(c => c.NameAr).IsRequired().HasMaxLength(128);
			b.Property(c => c.NameEn).HasMaxLength(128);
			b.Property(c => c.Code).HasMaxLength(32);
			b.Property(c => c.CountryCode).HasMaxLength(4);
			b.HasIndex(c => c.IsActive);
			// The uniqueness of NameAr and CountryCode applies only when CountryCode is set. Two
			// cities named the same with a null country are allowed, but the same name twice for
			// one country is rejected. The filter quotes the column in each engine's syntax.
			b.HasIndex(c => new { c.NameAr, c.CountryCode })
				.IsUnique()
				.HasFilter(isSqlite ? "\"CountryCode\" IS NOT NULL" : "[CountryCode] IS NOT NULL");
		});

		modelBuilder.Entity<CountryDialCode>(b =>
		{
			b.HasKey(d => d.Id);
			b.Property(d => d.DialCode).IsRequired().HasMaxLength(16);
			// Each dial code may appear only once; OrderIndex is indexed for sorted lists.
			b.HasIndex(d => d.DialCode).IsUnique();
			b.HasIndex(d => d.IsActive);
			b.HasIndex(d => d.OrderIndex);
		});

		modelBuilder.Entity<Country>(b =>
		{
			b.HasKey(c => c.Id);
			// Iso2 is required and unique and serves as the country's natural key. Iso3 is
			// optional and indexed without uniqueness.
			b.Property(c => c.Iso2).IsRequired().HasMaxLength(2);
			b.Property(c => c.Iso3).HasMaxLength(3);
			b.Property(c => c.NameAr).IsRequired().HasMaxLength(128);
			b.Property(c => c.NameEn).IsRequired().HasMaxLength(128);
			b.Property(c => c.Region).HasMaxLength(64);
			b.Property(c => c.Subregion).HasMaxLength(64);
			b.HasIndex(c => c.Iso2).IsUnique();
			b.HasIndex(c => c.Iso3);
			b.HasIndex(c => c.IsActive);
			b.HasIndex(c => c.OrderIndex);
		});

		modelBuilder.Entity<Nationality>(b =>
		{
			b.HasKey(n => n.Id);
			// A nationality's Iso2 is optional and not unique, so several rows may share a code or
			// have none.
			b.Property(n => n.Iso2).HasMaxLength(2);
			b.Property(n => n.NationalityAr).IsRequired().HasMaxLength(128);
			b.Property(n => n.NationalityEn).IsRequired().HasMaxLength(128);
			b.HasIndex(n => n.Iso2);
			b.HasIndex(n => n.IsActive);
			b.HasIndex(n => n.OrderIndex);
		});

		modelBuilder.Entity<AuthorizedRelationType>(b =>
		{
			b.HasKey(a => a.Id);
			b.Property(a => a.NameAr).IsRequired().HasMaxLength(128);
			b.Property(a => a.NameEn).HasMaxLength(128);
			// NameAr is indexed for lookup but not unique.
			b.HasIndex(a => a.NameAr);
			b.HasIndex(a => a.IsActive);
			b.HasIndex(a => a.OrderIndex);
		});

		// ----- Customers -----
		modelBuilder.Entity<CustomerNumberingSettings>(b =>
		{
			b.ToTable("CustomerNumberingSettings");
			b.HasKey(s => s.Id);
			// Seed is required; LastReset has no constraint beyond its type.
			b.Property(s => s.Seed).IsRequired();
			b.Property(s => s.LastReset);
		});

		modelBuilder.Entity<Customer>(b =>
		{
			b.ToTable("Customers");
			b.HasKey(c => c.Id);
			// The customer code is required, up to 32 characters and unique across all customers.
			b.Property(c => c.Code).IsRequired().HasMaxLength(32);
			b.HasIndex(c => c.Code).IsUnique();
			b.Property(c => c.CustomerTypeId).IsRequired();
			b.Property(c => c.Name).IsRequired().HasMaxLength(200);
			// Holds an identity or registration number of up to 20 characters.
			b.Property(c => c.IdOrRegNo).IsRequired().HasMaxLength(20);
			// Dial codes are stored apart from the numbers, up to 8 characters each, and all four
			// fields are required.
			b.Property(c => c.MobileDialCode).IsRequired().HasMaxLength(8);
			b.Property(c => c.Mobile).IsRequired().HasMaxLength(32);
			b.Property(c => c.PhoneDialCode).IsRequired().HasMaxLength(8);
			b.Property(c => c.Phone).IsRequired().HasMaxLength(32);
			b.Property(c => c.Email).HasMaxLength(254);
			b.Property(c => c.ShortAddress).IsRequired().HasMaxLength(100);
			b.Property(c => c.BuildingNo).IsRequired().HasMaxLength(10);
			b.Property(c => c.Street).IsRequired().HasMaxLength(120);
			b.Property(c => c.SubNo).IsRequired().HasMaxLength(10);
			b.Property(c => c.District).IsRequired().HasMaxLength(80);
			b.Property(c => c.PostalCode).IsRequired().HasMaxLength(10);
			b.Property(c => c.City).IsRequired().HasMaxLength(80);
			// The country is a required two-letter code; nationality is optional.
			b.Property(c => c.CountryIso2).IsRequired().HasMaxLength(2);
			b.Property(c => c.NationalityIso2).HasMaxLength(2);
			// VisibilityScope defaults to 0 when the insert leaves it to the store.
			b.Property(c => c.VisibilityScope).HasDefaultValue(0);
			b.Property(c => c.CreatedAt).HasDefaultValueSql(nowSql);
			// Uses dateSql, so on SQL Server the registration date is server-local time while
			// CreatedAt is UTC.
			b.Property(c => c.RegistrationDate).HasDefaultValueSql(dateSql);

			// Deleting the creating user deletes that user's customers, and the rules below carry
			// the delete on to their authorized persons and attachments. Restrict rules on other
			// tables that point at a customer still block the whole delete.
			b.HasOne(c => c.CreatedByUser)
				.WithMany()
				.HasForeignKey(c => c.CreatedByUserId)
				.OnDelete(DeleteBehavior.Cascade);

			// The primary lawyer is a one-way link with no navigation; a user set as primary
			// lawyer on any customer cannot be deleted.
			b.HasOne<User>()
				.WithMany()
				.HasForeignKey(c => c.PrimaryLawyerUserId)
				.OnDelete(DeleteBehavior.Restrict);

			// Authorized persons and attachments belong to one customer and go with it.
			b.HasMany(c => c.AuthorizedPersons)
				.WithOne(p => p.Customer)
				.HasForeignKey(p => p.CustomerId)
				.OnDelete(DeleteBehavior.Cascade);

			b.HasMany(c => c.Attachments)
				.WithOne(a => a.Customer)
				.HasForeignKey(a => a.CustomerId)
				.OnDelete(DeleteBehavior.Cascade);

			// Indexes on both user columns support lists by creator and by lawyer.
			b.HasIndex(c => c.CreatedByUserId);
			b.HasIndex(c => c.PrimaryLawyerUserId);
		});

		modelBuilder.Entity<CustomerAuthorizedPerson>(b =>
		{
			b.ToTable("CustomerAuthorizedPersons");
			b.HasKey(p => p.Id);
			// An authorized person needs a name, relation, national id of up to 20 characters,
			// dial code and mobile; nationality and email are optional.
			b.Property(p => p.FullName).IsRequired().HasMaxLength(200);
			b.Property(p => p.Relation).IsRequired().HasMaxLength(80);
			b.Property(p => p.NationalId).IsRequired().HasMaxLength(20);
			b.Property(p => p.DialCode).IsRequired().HasMaxLength(8);
			b.Property(p => p.Mobile).IsRequired().HasMaxLength(32);
			b.Property(p => p.NationalityIso2).HasMaxLength(2);
			b.Property(p => p.Email).HasMaxLength(254);
			b.HasIndex(p => p.CustomerId);
		});

		modelBuilder.Entity<CustomerAttachment>(b =>
		{
			b.ToTable("CustomerAttachments");
			b.HasKey(a => a.Id);
			b.Property(a => a.FileName).IsRequired().HasMaxLength(256);
			b.Property(a => a.ContentType).IsRequired().HasMaxLength(128);
			// The file content is stored in the row and must not be null.
			b.Property(a => a.Bytes).IsRequired();
			b.Property(a => a.CreatedAt).HasDefaultValueSql(nowSql);
			b.HasIndex(a => a.CustomerId);
		});

		modelBuilder.Entity<CustomerCoLawyer>(b =>
		{
			b.ToTable("CustomerCoLawyers");
			b.HasKey(cl => cl.Id);
			// A user can be a co-lawyer on a customer only once.
			b.HasIndex(cl => new { cl.CustomerId, cl.UserId }).IsUnique();

			// Co-lawyer rows go with their customer, but a user listed as a co-lawyer anywhere
			// cannot be deleted.
			b.HasOne(cl => cl.Customer)
				.WithMany(c => c.CoLawyers)
				.HasForeignKey(cl => cl.CustomerId)
				.OnDelete(DeleteBehavior.Cascade);

			b.HasOne(cl => cl.User)
				.WithMany()
				.HasForeignKey(cl => cl.UserId)
				.OnDelete(DeleteBehavior.Restrict);
		});

		// ----- Employees & payroll -----
		modelBuilder.Entity<Employee>(b =>
		{
			b.ToTable("Employees");
			b.HasKey(e => e.Id);

			b.Property(e => e.FullName).IsRequired().HasMaxLength(200);
			b.Property(e => e.Phone).IsRequired().HasMaxLength(32);
			b.Property(e => e.JobTitle).IsRequired().HasMaxLength(128);

			// Money columns use decimal(18,2): at most 16 digits before the point and 2 after.
			b.Property(e => e.BaseSalary).HasColumnType("decimal(18,2)");
			b.Property(e => e.HousingAllowance).HasColumnType("decimal(18,2)");
			b.Property(e => e.TransportationAllowance).HasColumnType("decimal(18,2)");
			b.Property(e => e.OtherAllowances).HasColumnType("decimal(18,2)");

			b.Property(e => e.Email).IsRequired().HasMaxLength(254);
			b.Property(e => e.IsActive).HasDefaultValue(true);
			b.Property(e => e.Notes).HasMaxLength(1000);
			// HireDate is stored as a date without a time of day.
			b.Property(e => e.HireDate).HasColumnType("date");

			// Phone and FullName are both unique, so two employees with the same full name are
			// rejected. Email is indexed but may repeat.
			b.HasIndex(e => e.Phone).IsUnique();
			b.HasIndex(e => e.FullName).IsUnique();
			b.HasIndex(e => e.Email);
			b.HasIndex(e => e.IsActive);
		});

		modelBuilder.Entity<PayrollRun>(b =>
		{
			b.ToTable("PayrollRuns");
			b.HasKey(x => x.Id);

			// Year and month are required and indexed separately. No unique index covers them, so
			// several runs may exist for the same month.
			b.Property(x => x.RunYear).IsRequired();
			b.Property(x => x.RunMonth).IsRequired();
			b.Property(x => x.RunDate).HasColumnType("date");
			b.Property(x => x.Title).HasMaxLength(200);
			b.Property(x => x.Notes).HasMaxLength(1000);
			// New runs start unposted.
			b.Property(x => x.IsPosted).HasDefaultValue(false);
			b.Property(x => x.CreatedAtUtc).HasDefaultValueSql(nowSql);
			b.Property(x => x.CreatedByUserId);

			b.HasIndex(x => x.RunYear);
			b.HasIndex(x => x.RunMonth);
			b.HasIndex(x => x.RunDate);
			b.HasIndex(x => x.IsPosted);

			// This is the same link that PayrollRunLine configures below; both ends name
			// PayrollRunId with cascade and must be kept in agreement.
			b.HasMany(x => x.Lines)
				.WithOne(l => l.PayrollRun)
				.HasForeignKey(l => l.PayrollRunId)
				.OnDelete(DeleteBehavior.Cascade);
		});

		modelBuilder.Entity<PayrollRunLine>(b =>
		{
			b.ToTable("PayrollRunLines");
			b.HasKey(x => x.Id);

			b.Property(x => x.PayrollRunId).IsRequired();
			b.Property(x => x.EmployeeId).IsRequired();

			b.Property(x => x.BaseSalary).HasColumnType("decimal(18,2)");
			b.Property(x => x.HousingAllowance).HasColumnType("decimal(18,2)");
			b.Property(x => x.TransportationAllowance).HasColumnType("decimal(18,2)");
			b.Property(x => x.OtherAllowances).HasColumnType("decimal(18,2)");
			b.Property(x => x.OvertimeAmount).HasColumnType("decimal(18,2)");
			b.Property(x => x.Commissions).HasColumnType("decimal(18,2)");
			b.Property(x => x.Rewards).HasColumnType("decimal(18,2)");
			// The totals and NetPay are stored as written; nothing in this model derives them from
			// the other amount columns.
			b.Property(x => x.TotalEarnings).HasColumnType("decimal(18,2)");

			b.Property(x => x.SocialSecurityDeduction).HasColumnType("decimal(18,2)");
			b.Property(x => x.AbsenceDeduction).HasColumnType("decimal(18,2)");
			b.Property(x => x.PenaltiesDeduction).HasColumnType("decimal(18,2)");
			b.Property(x => x.AdvancesDeduction).HasColumnType("decimal(18,2)");
			b.Property(x => x.CustodySettlementDeduction).HasColumnType("decimal(18,2)");
			b.Property(x => x.TotalDeductions).HasColumnType("decimal(18,2)");

			b.Property(x => x.NetPay).HasColumnType("decimal(18,2)");
			b.Property(x => x.Notes).HasMaxLength(1000);

			b.HasIndex(x => x.PayrollRunId);
			b.HasIndex(x => x.EmployeeId);
			// One line per employee per run; a second line for employee 12 in run 3 fails on this
			// index.
			b.HasIndex(x => new { x.PayrollRunId, x.EmployeeId }).IsUnique();

			// An employee who appears on any payroll line cannot be deleted.
			b.HasOne(x => x.Employee)
				.WithMany()
				.HasForeignKey(x => x.EmployeeId)
				.OnDelete(DeleteBehavior.Restrict);

			// Deleting a payroll run removes all of its lines.
			b.HasOne(x => x.PayrollRun)
				.WithMany(r => r.Lines)
				.HasForeignKey(x => x.PayrollRunId)
				.OnDelete(DeleteBehavior.Cascade);
		});

		// ----- Services -----
		modelBuilder.Entity<Service>(b =>
		{
			b.ToTable("Services");
			b.HasKey(s => s.Id);

			// Service names are unique; new services default to active with OrderIndex 0.
			b.Property(s => s.ServiceName).IsRequired().HasMaxLength(200);
			b.Property(s => s.IsActive).HasDefaultValue(true);
			b.Property(s => s.OrderIndex).HasDefaultValue(0);
			b.Property(s => s.CreatedAt).HasDefaultValueSql(nowSql);

			b.HasIndex(s => s.ServiceName).IsUnique();
			b.HasIndex(s => s.IsActive);
			b.HasIndex(s => s.OrderIndex);
		});

		// ----- Contracts -----
		modelBuilder.Entity<Contract>(b =>
		{
			b.ToTable("Contracts");
			b.HasKey(c => c.Id);

			// The contract number is required and unique across all contracts.
			b.Property(c => c.ContractNumber).IsRequired().HasMaxLength(64);
			b.HasIndex(c => c.ContractNumber).IsUnique();
			// RenewalSequence starts at 1 when the insert leaves it to the store.
			b.Property(c => c.RenewalSequence).HasDefaultValue(1);

			b.Property(c => c.Amount).HasColumnType("decimal(18,2)");
			// VatRate is kept with two decimals and defaults to 15 when EF leaves the column to
			// the store; its sentinel is the entity's starting 15, so an entered 0 is written. The
			// VAT and total amounts are separate stored columns.
			b.Property(c => c.VatRate).HasDefaultValue(15m).HasSentinel(15m).HasColumnType("decimal(18,2)");
			b.Property(c => c.VatAmount).HasColumnType("decimal(18,2)");
			b.Property(c => c.TotalAmount).HasColumnType("decimal(18,2)");
			b.Property(c => c.AdvancePayment).HasColumnType("decimal(18,2)");

			b.Property(c => c.AdvancePaymentMethod);
			b.Property(c => c.AdvancePaymentMethodText).HasMaxLength(128);
			b.Property(c => c.AdvancePaymentAccountName).HasMaxLength(128);

			// CycleType defaults to a fixed Arabic label, so code that compares it must use the
			// same text.
			b.Property(c => c.CycleType).IsRequired().HasMaxLength(20)
				.HasDefaultValue("شهري");
			// The schedule defaults are 1 installment and 7 grace days, with differences carried
			// and holidays counted as normal days.
			b.Property(c => c.Installments).HasDefaultValue(1);
			b.Property(c => c.GraceDays).HasDefaultValue(7);
			b.Property(c => c.AutoCarryDifferences).HasDefaultValue(true);
			b.Property(c => c.CountHolidaysAsNormalDays).HasDefaultValue(true);

			// Start, end and first due dates hold no time of day.
			b.Property(c => c.StartDate).HasColumnType("date");
			b.Property(c => c.EndDate).HasColumnType("date");
			b.Property(c => c.FirstDueDate).HasColumnType("date");

			// Status defaults to a fixed Arabic label and is indexed for filtering.
			b.Property(c => c.Status).IsRequired().HasMaxLength(32)
				.HasDefaultValue("جديد");
			b.Property(c => c.TrackInDashboard).HasDefaultValue(true);

			b.Property(c => c.Notes).HasMaxLength(1000);
			b.Property(c => c.CreatedAt).HasDefaultValueSql(nowSql);
			b.Property(c => c.CreatedByUserId);

			b.HasIndex(c => c.CustomerId);
			b.HasIndex(c => c.ServiceId);
			b.HasIndex(c => c.Status);
			b.HasIndex(c => c.AdvanceReceiptVoucherId);
			b.HasIndex(c => c.AdvancePaymentAccountId);
			b.HasIndex(c => c.CreatedByUserId);

			// Only one contract may point at a given predecessor, so a contract can be renewed at
			// most once; contracts with no predecessor are left out by the filter.
			b.HasIndex(c => c.RenewedFromContractId)
				.IsUnique()
				.HasFilter("[RenewedFromContractId] IS NOT NULL");

			// Within one renewal chain each sequence number is used once. Two contracts with root
			// 10 and sequence 2 are rejected; contracts outside any chain are skipped.
			b.HasIndex(c => new { c.RenewalRootContractId, c.RenewalSequence })
				.IsUnique()
				.HasFilter("[RenewalRootContractId] IS NOT NULL");

			b.HasOne(c => c.Customer)
				.WithMany()
				.HasForeignKey(c => c.CustomerId)
				.OnDelete(DeleteBehavior.Restrict);

			b.HasOne(c => c.Service)
				.WithMany()
				.HasForeignKey(c => c.ServiceId)
				.OnDelete(DeleteBehavior.Restrict);

			// Contracts point at a receipt voucher here, and receipt vouchers point back at
			// contracts. Both links are restricted, so neither row can be deleted while the other
			// still references it.
			b.HasOne<ReceiptVoucher>()
				.WithMany()
				.HasForeignKey(c => c.AdvanceReceiptVoucherId)
				.OnDelete(DeleteBehavior.Restrict);

			// An account used for an advance payment cannot be deleted.
			b.HasOne<PaymentAccount>()
				.WithMany()
				.HasForeignKey(c => c.AdvancePaymentAccountId)
				.OnDelete(DeleteBehavior.Restrict);

			b.HasOne<User>()
				.WithMany()
				.HasForeignKey(c => c.CreatedByUserId)
				.OnDelete(DeleteBehavior.Restrict);

			// Both self-references are restricted: a contract that others renew from, or that
			// roots a chain, cannot be deleted while those contracts exist.
			b.HasOne(c => c.RenewedFromContract)
				.WithMany()
				.HasForeignKey(c => c.RenewedFromContractId)
				.OnDelete(DeleteBehavior.Restrict);

			b.HasOne(c => c.RenewalRootContract)
				.WithMany()
				.HasForeignKey(c => c.RenewalRootContractId)
				.OnDelete(DeleteBehavior.Restrict);
		});

		// ----- Powers of Attorney -----
		modelBuilder.Entity<PowerOfAttorney>(b =>
		{
			b.ToTable("PowersOfAttorney");
			b.HasKey(p => p.Id);

			// The power of attorney number is required and unique.
			b.Property(p => p.PowerNumber).IsRequired().HasMaxLength(64);
			b.HasIndex(p => p.PowerNumber).IsUnique();

			b.Property(p => p.PrincipalName).HasMaxLength(200);

			// Status defaults to a fixed Arabic label; IsActive defaults to true.
			b.Property(p => p.Status).IsRequired().HasMaxLength(32)
				.HasDefaultValue("ساري");

			b.Property(p => p.Notes).HasMaxLength(1000);
			b.Property(p => p.IsActive).HasDefaultValue(true);

			// Issue and expiry are stored as dates without time.
			b.Property(p => p.IssueDate).HasColumnType("date");
			b.Property(p => p.ExpiryDate).HasColumnType("date");

			b.Property(p => p.CreatedAt).HasDefaultValueSql(nowSql);

			b.HasIndex(p => p.CustomerId);
			b.HasIndex(p => p.Status);
			b.HasIndex(p => p.IsActive);

			// A customer with powers of attorney cannot be deleted.
			b.HasOne(p => p.Customer)
				.WithMany()
				.HasForeignKey(p => p.CustomerId)
				.OnDelete(DeleteBehavior.Restrict);
		});

		modelBuilder.Entity<PowerOfAttorneyAttachment>(b =>
		{
			b.ToTable("PowerOfAttorneyAttachments");
			b.HasKey(a => a.Id);

			b.Property(a => a.FileName).IsRequired().HasMaxLength(256);
			b.Property(a => a.ContentType).IsRequired().HasMaxLength(128);
			// Attachment bytes are required and stored in the row.
			b.Property(a => a.Bytes).IsRequired();

			b.Property(a => a.CreatedAt).HasDefaultValueSql(nowSql);

			b.HasIndex(a => a.PowerOfAttorneyId);

			// Attachments go with their power of attorney.
			b.HasOne(a => a.PowerOfAttorney)
				.WithMany(p => p.Attachments)
				.HasForeignKey(a => a.PowerOfAttorneyId)
				.OnDelete(DeleteBehavior.Cascade);
		});

		modelBuilder.Entity<ContractAttachment>(b =>
		{
			b.ToTable("ContractAttachments");
			b.HasKey(a => a.Id);

			b.Property(a => a.FileName).IsRequired().HasMaxLength(256);
			b.Property(a => a.ContentType).IsRequired().HasMaxLength(128);
			b.Property(a => a.Bytes).IsRequired();

			b.Property(a => a.CreatedAt).HasDefaultValueSql(nowSql);

			b.HasIndex(a => a.ContractId);

			// Contract attachments cascade with their contract, but the restrict rules that point
			// at contracts still block a contract delete while those rows exist.
			b.HasOne(a => a.Contract)
				.WithMany()
				.HasForeignKey(a => a.ContractId)
				.OnDelete(DeleteBehavior.Cascade);
		});

		// ----- Cashbox (transactions + accounts) -----
		modelBuilder.Entity<PaymentTransaction>(b =>
		{
			b.ToTable("PaymentTransactions");
			b.HasKey(t => t.Id);

			b.Property(t => t.ContractId).IsRequired();
			b.Property(t => t.SequenceNo).IsRequired();
			b.Property(t => t.DueDate).IsRequired();
			// Both amounts are stored with two decimals; any remaining balance is left to the code
			// that reads them.
			b.Property(t => t.AmountDue).HasColumnType("decimal(18,2)");
			b.Property(t => t.AmountPaid).HasColumnType("decimal(18,2)");
			// Cancellation is kept in the row through IsCanceled, CanceledAt and CancelNote, and
			// IsCanceled starts false.
			b.Property(t => t.IsCanceled).HasDefaultValue(false);
			b.Property(t => t.CanceledAt);
			b.Property(t => t.CancelNote).HasMaxLength(500);
			b.Property(t => t.PaidAt);
			b.Property(t => t.Notes).HasMaxLength(1000);
			b.Property(t => t.CreatedAt).HasDefaultValueSql(nowSql);
			b.Property(t => t.CreatedByUserId);

			b.HasIndex(t => t.ContractId);
			b.HasIndex(t => t.DueDate);
			b.HasIndex(t => t.IsCanceled);
			// Installment numbers are unique per contract: if contract 7 has sequences 1, 2 and 3,
			// adding another 2 fails.
			b.HasIndex(t => new { t.ContractId, t.SequenceNo }).IsUnique();

			// A contract with payment rows cannot be deleted; there is no navigation to the
			// contract.
			b.HasOne<Contract>()
				.WithMany()
				.HasForeignKey(t => t.ContractId)
				.OnDelete(DeleteBehavior.Restrict);
		});

		modelBuilder.Entity<PaymentAccount>(b =>
		{
			b.ToTable("PaymentAccounts");
			b.HasKey(x => x.Id);

			// Account names are unique; Type is required.
			b.Property(x => x.Name).IsRequired().HasMaxLength(128);
			b.Property(x => x.Type).IsRequired();
			b.Property(x => x.BankName).HasMaxLength(128);
			b.Property(x => x.AccountNumber).HasMaxLength(64);
			b.Property(x => x.Iban).HasMaxLength(64);
			// The opening balance has two decimals, and its date has no time.
			b.Property(x => x.OpeningBalance).HasColumnType("decimal(18,2)");
			b.Property(x => x.OpeningBalanceDate).HasColumnType("date");
			b.Property(x => x.IsActive).HasDefaultValue(true);
			// IsDefault starts false. The index is not unique, so keeping a single default account
			// is up to the code that sets it.
			b.Property(x => x.IsDefault).HasDefaultValue(false);
			b.Property(x => x.SortOrder).HasDefaultValue(0);
			b.Property(x => x.Notes).HasMaxLength(1000);
			b.Property(x => x.CreatedAtUtc).HasDefaultValueSql(nowSql);
			b.Property(x => x.UpdatedAtUtc);

			b.HasIndex(x => x.Name).IsUnique();
			b.HasIndex(x => x.Type);
			b.HasIndex(x => x.IsActive);
			b.HasIndex(x => x.IsDefault);
			b.HasIndex(x => x.SortOrder);
		});

		// ----- Cashbox (vouchers) -----
		modelBuilder.Entity<ReceiptVoucher>(b =>
		{
			b.ToTable("ReceiptVouchers");
			b.HasKey(r => r.Id);

			// Receipt numbers are unique. The invoice number is required but may repeat, since its
			// index is not unique.
			b.Property(r => r.ReceiptNumber).IsRequired().HasMaxLength(32);
			b.Property(r => r.InvoiceNumber).IsRequired().HasMaxLength(64);
			b.Property(r => r.Amount).HasColumnType("decimal(18,2)");
			b.Property(r => r.Method).IsRequired();
			b.Property(r => r.MethodText).IsRequired().HasMaxLength(128);
			b.Property(r => r.PaymentAccountName).HasMaxLength(128);
			// ReceivedAt falls back to the current UTC time in the store when left unset.
			b.Property(r => r.ReceivedAt).HasDefaultValueSql(nowSql).IsRequired();
			b.Property(r => r.Notes).HasMaxLength(1000);
			b.Property(r => r.CreatedAt).HasDefaultValueSql(nowSql);
			b.Property(r => r.CreatedByUserId);

			b.HasIndex(r => r.ReceiptNumber).IsUnique();
			b.HasIndex(r => r.InvoiceNumber);
			b.HasIndex(r => r.CustomerId);
			b.HasIndex(r => r.ContractId);
			b.HasIndex(r => r.PaymentTransactionId);
			b.HasIndex(r => r.Method);
			b.HasIndex(r => r.PaymentAccountId);
			b.HasIndex(r => r.ReceivedAt);

			// A customer with receipt vouchers cannot be deleted.
			b.HasOne<Customer>()
				.WithMany()
				.HasForeignKey(r => r.CustomerId)
				.OnDelete(DeleteBehavior.Restrict);

			// The contract link is optional, so a receipt may stand without a contract; when set,
			// the contract cannot be deleted.
			b.HasOne<Contract>()
				.WithMany()
				.HasForeignKey(r => r.ContractId)
				.IsRequired(false)
				.OnDelete(DeleteBehavior.Restrict);

			// An installment row that has receipts cannot be deleted.
			b.HasOne<PaymentTransaction>()
				.WithMany()
				.HasForeignKey(r => r.PaymentTransactionId)
				.OnDelete(DeleteBehavior.Restrict);

			// Receipts are listed on the account through ReceiptVouchers, and an account with
			// receipts cannot be deleted.
			b.HasOne(r => r.PaymentAccount)
				.WithMany(a => a.ReceiptVouchers)
				.HasForeignKey(r => r.PaymentAccountId)
				.OnDelete(DeleteBehavior.Restrict);
		});

		modelBuilder.Entity<ExpenseVoucher>(b =>
		{
			b.ToTable("ExpenseVouchers");
			b.HasKey(x => x.Id);

			// Voucher numbers are unique; Category is required and indexed.
			b.Property(x => x.VoucherNo).IsRequired().HasMaxLength(32);
			b.HasIndex(x => x.VoucherNo).IsUnique();
			b.Property(x => x.Category).IsRequired();
			b.HasIndex(x => x.Category);

			b.Property(x => x.VoucherDate).IsRequired();

			b.Property(x => x.TotalAmount).HasColumnType("decimal(18,2)");
			b.Property(x => x.CurrencyCode).IsRequired().HasMaxLength(8);
			// Unlike receipts, the payment method here is free text of up to 128 characters.
			b.Property(x => x.PaymentMethod).IsRequired().HasMaxLength(128);
			// PaidFromAccountName is required text, while the PaymentAccountId link and
			// PaymentAccountName are optional.
			b.Property(x => x.PaidFromAccountName).IsRequired().HasMaxLength(128);
			b.Property(x => x.PaymentAccountName).HasMaxLength(128);
			b.Property(x => x.Description).IsRequired().HasMaxLength(1000);
			b.Property(x => x.SupplierName).HasMaxLength(200);
			b.Property(x => x.InvoiceNo).HasMaxLength(64);
			b.Property(x => x.InvoiceDate).HasColumnType("date");
			b.Property(x => x.SalaryPaymentKind).HasMaxLength(32);
			// New vouchers start unposted, and the posting time and user stay empty until set.
			b.Property(x => x.IsPosted).HasDefaultValue(false);
			b.Property(x => x.PostedAtUtc);
			b.Property(x => x.PostedByUserId);
			b.Property(x => x.CreatedAtUtc).HasDefaultValueSql(nowSql);
			// Status has no store default, so every insert must supply it.
			b.Property(x => x.Status).IsRequired().HasMaxLength(32);
			b.Property(x => x.InternalNotes).HasMaxLength(1000);

			b.HasIndex(x => x.CustomerId);
			b.HasIndex(x => x.LegalCaseId);
			b.HasIndex(x => x.EmployeeId);
			b.HasIndex(x => x.PaymentAccountId);
			b.HasIndex(x => x.CreatedByUserId);
			b.HasIndex(x => x.VoucherDate);
			b.HasIndex(x => x.Status);
			b.HasIndex(x => x.IsPosted);
			b.HasIndex(x => x.PostedAtUtc);
			b.HasIndex(x => x.PostedByUserId);

			// Every link from an expense voucher is restricted: a customer, case, employee,
			// account or user it references cannot be deleted.
			b.HasOne(x => x.Customer)
				.WithMany()
				.HasForeignKey(x => x.CustomerId)
				.OnDelete(DeleteBehavior.Restrict);

			b.HasOne(x => x.LegalCase)
				.WithMany()
				.HasForeignKey(x => x.LegalCaseId)
				.OnDelete(DeleteBehavior.Restrict);

			b.HasOne(x => x.Employee)
				.WithMany()
				.HasForeignKey(x => x.EmployeeId)
				.OnDelete(DeleteBehavior.Restrict);

			b.HasOne(x => x.PaymentAccount)
				.WithMany(a => a.ExpenseVouchers)
				.HasForeignKey(x => x.PaymentAccountId)
				.OnDelete(DeleteBehavior.Restrict);

			b.HasOne(x => x.CreatedByUser)
				.WithMany()
				.HasForeignKey(x => x.CreatedByUserId)
				.OnDelete(DeleteBehavior.Restrict);

			// The posting user is a one-way link with no navigation, separate from the creating
			// user.
			b.HasOne<User>()
				.WithMany()
				.HasForeignKey(x => x.PostedByUserId)
				.OnDelete(DeleteBehavior.Restrict);
		});

		modelBuilder.Entity<LegalCase>(b =>
		{
			b.ToTable("LegalCases");
			b.HasKey(c => c.Id);

			// CaseNumber may be null.
			b.Property(c => c.CaseNumber).IsRequired(false).HasMaxLength(64);
			// Uniqueness skips null and empty numbers, so many cases can lack a number, but two
			// cases numbered A-1 are rejected. The filter is written in each engine's syntax, with
			// a Unicode empty literal on SQL Server.
			b.HasIndex(c => c.CaseNumber)
				.IsUnique()
				.HasFilter(isSqlite
					? "\"CaseNumber\" IS NOT NULL AND \"CaseNumber\" <> ''"
					: "[CaseNumber] IS NOT NULL AND [CaseNumber] <> N''");
			// Case type and court are required, and the court is indexed for filtering.
			b.Property(c => c.CaseType).IsRequired();
			b.Property(c => c.Court).IsRequired();
			b.Property(c => c.OpenDate).HasColumnType("date");
			// Hijri dates are kept as display text of up to 64 characters.
			b.Property(c => c.FiledOnHijriDisplay).HasMaxLength(64);
			b.Property(c => c.AppealDeadlineHijriDisplay).HasMaxLength(64);
			b.Property(c => c.CassationDeadlineHijriDisplay).HasMaxLength(64);
			b.Property(c => c.Plaintiff).HasMaxLength(200);
			b.Property(c => c.Defendant).HasMaxLength(200);
			// Fees have two decimals.
			b.Property(c => c.FeesAmount).HasColumnType("decimal(18,2)");
			b.Property(c => c.Description).HasMaxLength(2000);
			b.Property(c => c.Notes).HasMaxLength(1000);
			b.Property(c => c.IsActive).HasDefaultValue(true);
			b.Property(c => c.FollowUpSnoozedUntil).HasColumnType("datetime2");
			// Follow-up hiding starts off, and a reason of up to 500 characters may be stored.
			b.Property(c => c.IsFollowUpHidden).HasDefaultValue(false);
			b.Property(c => c.FollowUpHiddenReason).HasMaxLength(500);
			b.Property(c => c.CreatedAt).HasDefaultValueSql(nowSql);

			b.HasIndex(c => c.CustomerId);
			b.HasIndex(c => c.PrimaryLawyerUserId);
			b.HasIndex(c => c.Status);
			b.HasIndex(c => c.Court);
			b.HasIndex(c => c.IsActive);
			b.HasIndex(c => c.FollowUpSnoozedUntil);
			b.HasIndex(c => c.IsFollowUpHidden);

			// Customer, primary lawyer and primary power of attorney are all restricted, so none
			// can be deleted while a case references it.
			b.HasOne(c => c.Customer)
				.WithMany()
				.HasForeignKey(c => c.CustomerId)
				.OnDelete(DeleteBehavior.Restrict);

			b.HasOne(c => c.PrimaryLawyer)
				.WithMany()
				.HasForeignKey(c => c.PrimaryLawyerUserId)
				.OnDelete(DeleteBehavior.Restrict);

			b.HasOne(c => c.PrimaryPowerOfAttorney)
				.WithMany()
				.HasForeignKey(c => c.PrimaryPowerOfAttorneyId)
				.OnDelete(DeleteBehavior.Restrict);

			// City is required free text here, not a link to the city table.
			b.Property(c => c.City).IsRequired().HasMaxLength(128);

			// The creating user cannot be deleted while the case exists.
			b.HasOne(c => c.CreatedByUser)
				.WithMany()
				.HasForeignKey(c => c.CreatedByUserId)
				.OnDelete(DeleteBehavior.Restrict);
		});

		modelBuilder.Entity<LegalCaseAttachment>(b =>
		{
			b.ToTable("LegalCaseAttachments");
			b.HasKey(a => a.Id);

			b.Property(a => a.LegalCaseId).IsRequired();
			b.HasIndex(a => a.LegalCaseId);

			b.Property(a => a.FileName).IsRequired().HasMaxLength(256);
			// ContentType is optional here, unlike on the other attachment tables; FileData is
			// required.
			b.Property(a => a.ContentType).HasMaxLength(128);
			b.Property(a => a.SizeBytes);
			b.Property(a => a.FileData).IsRequired();

			// CreatedAtUtc defaults to UTC and is indexed for time-ordered lists.
			b.Property(a => a.CreatedAtUtc).HasDefaultValueSql(nowSql);
			b.HasIndex(a => a.CreatedAtUtc);
			b.HasIndex(a => a.CreatedByUserId);

			// Case attachments go with their case.
			b.HasOne(a => a.LegalCase)
				.WithMany(c => c.Attachments)
				.HasForeignKey(a => a.LegalCaseId)
				.OnDelete(DeleteBehavior.Cascade);

			// The uploading user is a one-way link and cannot be deleted while the attachment
			// exists.
			b.HasOne<User>()
				.WithMany()
				.HasForeignKey(a => a.CreatedByUserId)
				.OnDelete(DeleteBehavior.Restrict);
		});

		modelBuilder.Entity<LegalCaseStatusHistory>(b =>
		{
			b.ToTable("LegalCaseStatusHistory");
			b.HasKey(h => h.Id);

			// ChangedAt defaults to the current UTC time.
			b.Property(h => h.ChangedAt).HasDefaultValueSql(nowSql);
			b.Property(h => h.Note).HasMaxLength(1000);

			b.HasIndex(h => h.LegalCaseId);
			b.HasIndex(h => h.Status);
			b.HasIndex(h => h.ChangedAt);

			// Status history rows go with their case; the user who made a change cannot be
			// deleted.
			b.HasOne(h => h.LegalCase)
				.WithMany(c => c.StatusHistory)
				.HasForeignKey(h => h.LegalCaseId)
				.OnDelete(DeleteBehavior.Cascade);

			b.HasOne(h => h.ChangedByUser)
				.WithMany()
				.HasForeignKey(h => h.ChangedByUserId)
				.OnDelete(DeleteBehavior.Restrict);
		});

		modelBuilder.Entity<LegalCaseDeadline>(b =>
		{
			b.ToTable("LegalCaseDeadlines");
			b.HasKey(d => d.Id);

			b.Property(d => d.Title).IsRequired().HasMaxLength(200);
			// Due dates have no time of day and are indexed with IsHandled for pending-deadline
			// lists.
			b.Property(d => d.DueDate).HasColumnType("date");
			b.Property(d => d.Notes).HasMaxLength(1000);

			b.HasIndex(d => d.LegalCaseId);
			b.HasIndex(d => d.DueDate);
			b.HasIndex(d => d.IsHandled);

			// Deadlines go with their case.
			b.HasOne(d => d.LegalCase)
				.WithMany(c => c.Deadlines)
				.HasForeignKey(d => d.LegalCaseId)
				.OnDelete(DeleteBehavior.Cascade);
		});

		modelBuilder.Entity<GovernmentTransaction>(b =>
		{
			b.ToTable("GovernmentTransactions");
			b.HasKey(g => g.Id);

			// The transaction number is optional and indexed below without uniqueness.
			b.Property(g => g.TransactionNumber).HasMaxLength(64);
			b.Property(g => g.ExternalReferenceNumber).HasMaxLength(128);
			b.Property(g => g.AuthorityName).HasMaxLength(200);
			b.Property(g => g.ServiceName).HasMaxLength(200);
			b.Property(g => g.Description).HasMaxLength(1000);
			b.Property(g => g.Notes).HasMaxLength(1000);

			// These enum defaults apply when EF leaves the columns to the store on insert.
			b.Property(g => g.RequestType)
				.HasDefaultValue(GovernmentTransactionRequestType.Submission);
			b.Property(g => g.Channel)
				.HasDefaultValue(GovernmentTransactionChannel.ElectronicPortal);
			b.Property(g => g.CurrentStage)
				.HasDefaultValue(GovernmentTransactionStage.Registration);
			b.Property(g => g.Status)
				.HasDefaultValue(GovernmentTransactionStatus.Draft);
			b.Property(g => g.Priority)
				.HasDefaultValue(GovernmentTransactionPriority.Normal);

			// CustomerSequence defaults to 0 and must be unique per customer. Callers must assign
			// a distinct value before saving: two transactions for customer 5 both left at 0 fail
			// the index below.
			b.Property(g => g.CustomerSequence)
				.HasDefaultValue(0);

			// The business dates hold no time; CreatedAt alone is a store-defaulted timestamp.
			b.Property(g => g.TransactionDate).HasColumnType("date");
			b.Property(g => g.CreatedAt).HasDefaultValueSql(nowSql);
			b.Property(g => g.SubmittedAt).HasColumnType("date");
			b.Property(g => g.DueDate).HasColumnType("date");
			b.Property(g => g.CompletedAt).HasColumnType("date");
			b.Property(g => g.IsActive).HasDefaultValue(true);

			b.HasIndex(g => g.CustomerId);
			b.HasIndex(g => new { g.CustomerId, g.CustomerSequence }).IsUnique();
			b.HasIndex(g => g.LegalCaseId);
			b.HasIndex(g => g.TransactionDate);
			b.HasIndex(g => g.TransactionNumber);
			b.HasIndex(g => g.Status);
			b.HasIndex(g => g.CurrentStage);
			b.HasIndex(g => g.AssignedUserId);
			b.HasIndex(g => g.DueDate);

			// Supports listing a customer's active transactions.
			b.HasIndex(g => new { g.CustomerId, g.IsActive });

			// A customer or case with government transactions cannot be deleted; both ends expose
			// a GovernmentTransactions collection.
			b.HasOne(g => g.Customer)
				.WithMany(c => c.GovernmentTransactions)
				.HasForeignKey(g => g.CustomerId)
				.OnDelete(DeleteBehavior.Restrict);

			b.HasOne(g => g.LegalCase)
				.WithMany(c => c.GovernmentTransactions)
				.HasForeignKey(g => g.LegalCaseId)
				.OnDelete(DeleteBehavior.Restrict);

			// The assigned and creating users are one-way restricted links.
			b.HasOne(g => g.AssignedUser)
				.WithMany()
				.HasForeignKey(g => g.AssignedUserId)
				.OnDelete(DeleteBehavior.Restrict);

			b.HasOne(g => g.CreatedByUser)
				.WithMany()
				.HasForeignKey(g => g.CreatedByUserId)
				.OnDelete(DeleteBehavior.Restrict);

			// History entries go with their transaction.
			b.HasMany(g => g.HistoryEntries)
				.WithOne(h => h.GovernmentTransaction)
				.HasForeignKey(h => h.GovernmentTransactionId)
				.OnDelete(DeleteBehavior.Cascade);
		});

		modelBuilder.Entity<GovernmentTransactionHistory>(b =>
		{
			b.ToTable("GovernmentTransactionHistories");
			b.HasKey(h => h.Id);

			// ActionType is required; PreviousValue and NewValue each hold up to 256 characters.
			b.Property(h => h.ActionType).IsRequired().HasMaxLength(64);
			b.Property(h => h.Description).HasMaxLength(1000);
			b.Property(h => h.PreviousValue).HasMaxLength(256);
			b.Property(h => h.NewValue).HasMaxLength(256);
			// ActionAt defaults to the current UTC time.
			b.Property(h => h.ActionAt).HasDefaultValueSql(nowSql);

			b.HasIndex(h => h.GovernmentTransactionId);
			b.HasIndex(h => h.ActionAt);
			b.HasIndex(h => h.ActionByUserId);

			// A user who recorded any history entry cannot be deleted.
			b.HasOne(h => h.ActionByUser)
				.WithMany()
				.HasForeignKey(h => h.ActionByUserId)
				.OnDelete(DeleteBehavior.Restrict);
		});

		modelBuilder.Entity<LegalCaseSession>(b =>
		{
			b.ToTable("LegalCaseSessions");
			b.HasKey(x => x.Id);

			b.Property(x => x.LegalCaseId).IsRequired();
			b.HasIndex(x => x.LegalCaseId);
			// Supports listing a case's sessions by litigation level.
			b.HasIndex(x => new { x.LegalCaseId, x.LitigationLevelSnapshot });
			b.HasIndex(x => x.SessionDate);
			b.HasIndex(x => x.NextSessionDate);
			b.HasIndex(x => x.IsNextSessionDatePending);

			// These columns live in the session row, sized 64 and 2000 like CaseNumber and
			// Description on LegalCase.
			b.Property(x => x.CaseNumberSnapshot).HasMaxLength(64);
			b.Property(x => x.CaseSubjectSnapshot).HasMaxLength(2000);
			b.Property(x => x.SessionNumber).HasMaxLength(64);
			// The litigation level defaults to FirstInstance.
			b.Property(x => x.LitigationLevelSnapshot).HasDefaultValue(LitigationLevel.FirstInstance);

			// Session dates have no time; times are kept as text of up to 16 characters.
			b.Property(x => x.SessionDate).HasColumnType("date");
			b.Property(x => x.SessionDateHijri).HasMaxLength(64);
			b.Property(x => x.SessionTimeText).HasMaxLength(16);
			// AttendanceMode is required for the session itself; NextAttendanceMode is optional.
			b.Property(x => x.AttendanceMode).IsRequired();
			b.Property(x => x.Summary).HasMaxLength(4000);
			b.Property(x => x.Notes).HasMaxLength(4000);

			b.Property(x => x.NextSessionDate).HasColumnType("date");
			// IsNextSessionDatePending starts false and is indexed for finding sessions still
			// awaiting a next date.
			b.Property(x => x.IsNextSessionDatePending).HasDefaultValue(false);
			b.Property(x => x.NextSessionDateHijri).HasMaxLength(64);
			b.Property(x => x.NextSessionTimeText).HasMaxLength(16);
			b.Property(x => x.NextAttendanceMode);
			b.Property(x => x.NextAttendingLawyerUserId);
			b.Property(x => x.NextSessionRequests).HasMaxLength(4000);
			b.Property(x => x.CreatedAt).HasDefaultValueSql(nowSql);

			// Sessions go with their case, and their attachments go with them through the rule
			// below.
			b.HasOne(x => x.LegalCase)
				.WithMany(c => c.Sessions)
				.HasForeignKey(x => x.LegalCaseId)
				.OnDelete(DeleteBehavior.Cascade);

			// Three separate user links, each restricted: a user who created a session or is named
			// as its current or next attending lawyer cannot be deleted.
			b.HasOne(x => x.CreatedByUser)
				.WithMany()
				.HasForeignKey(x => x.CreatedByUserId)
				.OnDelete(DeleteBehavior.Restrict);

			b.HasOne(x => x.AttendingLawyerUser)
				.WithMany()
				.HasForeignKey(x => x.AttendingLawyerUserId)
				.OnDelete(DeleteBehavior.Restrict);

			b.HasOne(x => x.NextAttendingLawyerUser)
				.WithMany()
				.HasForeignKey(x => x.NextAttendingLawyerUserId)
				.OnDelete(DeleteBehavior.Restrict);

			// This is the same link that LegalCaseSessionAttachment configures at the end; both
			// ends must keep LegalCaseSessionId and cascade.
			b.HasMany(x => x.Attachments)
				.WithOne(a => a.LegalCaseSession)
				.HasForeignKey(a => a.LegalCaseSessionId)
				.OnDelete(DeleteBehavior.Cascade);

			b.HasIndex(x => x.CreatedAt);
			b.HasIndex(x => x.CreatedByUserId);
			b.HasIndex(x => x.AttendingLawyerUserId);
			b.HasIndex(x => x.NextAttendingLawyerUserId);
		});

		modelBuilder.Entity<LegalCaseSessionAttachment>(b =>
		{
			b.ToTable("LegalCaseSessionAttachments");
			b.HasKey(a => a.Id);

			b.Property(a => a.LegalCaseSessionId).IsRequired();
			b.HasIndex(a => a.LegalCaseSessionId);

			b.Property(a => a.FileName).IsRequired().HasMaxLength(256);
			b.Property(a => a.ContentType).IsRequired().HasMaxLength(128);
			// File bytes are required; Notes are optional, up to 512 characters.
			b.Property(a => a.FileBytes).IsRequired();
			b.Property(a => a.Notes).HasMaxLength(512);
			// Attachments start active; IsActive is indexed for filtering.
			b.Property(a => a.IsActive).HasDefaultValue(true);

			b.HasIndex(a => a.IsActive);
			b.Property(a => a.CreatedAt).HasDefaultValueSql(nowSql);
			b.HasIndex(a => a.CreatedAt);
			b.HasIndex(a => a.CreatedByUserId);

			b.HasOne(a => a.LegalCaseSession)
				.WithMany(s => s.Attachments)
				.HasForeignKey(a => a.LegalCaseSessionId)
				.OnDelete(DeleteBehavior.Cascade);

			// The uploading user cannot be deleted while the attachment exists.
			b.HasOne(a => a.CreatedByUser)
				.WithMany()
				.HasForeignKey(a => a.CreatedByUserId)
				.OnDelete(DeleteBehavior.Restrict);
		});
	}
}
