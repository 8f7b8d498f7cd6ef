/*
 * Helpers that give three link tables their composite primary keys and foreign keys while they are
 * being created. Each Configure method receives the table's CreateTableBuilder and names its
 * columns as strings. Columns turns those strings into the column-selector lambdas that the
 * builder's PrimaryKey and ForeignKey calls require, so the methods never need to refer to the
 * builder's generic column type by name.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations.Builders;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace IxreNor.Migrations
{
    /// <inheritdoc />
    public partial class Rebuild_InitialBaseline : Migration
    {
        /// <summary>
        /// Both foreign keys cascade, so deleting a role or a permission also deletes the rows that
        /// link them.
        /// </summary>
        private static void ConfigureRolePermissions<TColumns>(CreateTableBuilder<TColumns> table)
        {
            // The order of the names sets the key's column order, so this key is RoleId followed
            // by PermissionId.
            table.PrimaryKey("PK_RolePermissions", Columns<TColumns>("RoleId", "PermissionId"));

            table.ForeignKey(
                name: "FK_RolePermissions_Permissions_PermissionId",
                column: Columns<TColumns>("PermissionId"),
                principalSchema: "dbo",
                principalTable: "Permissions",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            table.ForeignKey(
                name: "FK_RolePermissions_Roles_RoleId",
                column: Columns<TColumns>("RoleId"),
                principalSchema: "dbo",
                principalTable: "Roles",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);
        }

        /// <summary>
        /// Restrict on both foreign keys means a team or user that still has member rows cannot be
        /// deleted until those rows are removed.
        /// </summary>
        private static void ConfigureTeamMembers<TColumns>(CreateTableBuilder<TColumns> table)
        {
            table.PrimaryKey("PK_TeamMembers", Columns<TColumns>("TeamId", "UserId"));

            table.ForeignKey(
                name: "FK_TeamMembers_Teams_TeamId",
                column: Columns<TColumns>("TeamId"),
                principalSchema: "dbo",
                principalTable: "Teams",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            table.ForeignKey(
                name: "FK_TeamMembers_Users_UserId",
                column: Columns<TColumns>("UserId"),
                principalSchema: "dbo",
                principalTable: "Users",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);
        }

        /// <summary>
        /// Like RolePermissions, both foreign keys cascade (as the model configures UserRole), so
        /// deleting a user or a role also deletes the role links between them.
        /// </summary>
        private static void ConfigureUserRoles<TColumns>(CreateTableBuilder<TColumns> table)
        {
            table.PrimaryKey("PK_UserRoles", Columns<TColumns>("UserId", "RoleId"));

            table.ForeignKey(
                name: "FK_UserRoles_Roles_RoleId",
                column: Columns<TColumns>("RoleId"),
                principalSchema: "dbo",
                principalTable: "Roles",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);

            table.ForeignKey(
                name: "FK_UserRoles_Users_UserId",
                column: Columns<TColumns>("UserId"),
                principalSchema: "dbo",
                principalTable: "Users",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);
        }

        /// <summary>
        /// Builds x =&gt; x.RoleId for one name, and x =&gt; new Tuple&lt;T1,T2&gt;(x.RoleId,
        /// x.PermissionId) for two. Each name must match a property on TColumns, or
        /// Expression.Property throws.
        /// </summary>
        private static Expression<Func<TColumns, object>> Columns<TColumns>(params string[] names)
        {
            var x = Expression.Parameter(typeof(TColumns), "x");
            var properties = names.Select(name => Expression.Property(x, name)).ToArray();

            Expression body = properties.Length == 1
                ? properties[0]
                : Expression.New(
                    Type.GetType("System.Tuple`" + properties.Length)
                        .MakeGenericType(properties.Select(p => p.Type).ToArray())
                        .GetConstructors()[0],
                    properties);

            // The body is converted to object so that the lambda fits the Func<TColumns, object>
            // type the builder accepts.
            return Expression.Lambda<Func<TColumns, object>>(Expression.Convert(body, typeof(object)), x);
        }
    }
}
