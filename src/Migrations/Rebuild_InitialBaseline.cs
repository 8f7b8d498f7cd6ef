using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace IxreNor.Migrations
{
    /// <summary>
    /// RebuildInitialBaseline
    /// </summary>
    public partial class Rebuild_InitialBaseline : Migration
    {
    }
}
