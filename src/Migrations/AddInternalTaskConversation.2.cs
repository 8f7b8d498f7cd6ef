using Microsoft.EntityFrameworkCore.Migrations;

namespace IxreNor.Migrations;

public partial class AddInternalTaskConversation : Migration
{
}
