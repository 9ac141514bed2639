using System.Data.Entity.Migrations;
using System.Data.Entity.Migrations.Infrastructure;

namespace synchronizer.Db.SQLCE.Migrations
{
    /// <summary>
    /// The directory password is kept ciphered like the other passwords; Seed moves a plain one
    /// out of the old CustomAdPassword column.
    /// </summary>
    public partial class CipheredCustomAdPassword : DbMigration, IMigrationMetadata
    {
        public override void Up()
        {
            AddColumn("dbo.SyncProfiles", "CipheredCustomAdPassword", c => c.String(maxLength: 800));
        }

        public override void Down()
        {
            DropColumn("dbo.SyncProfiles", "CipheredCustomAdPassword");
        }

        string IMigrationMetadata.Id => "202612170000000_CipheredCustomAdPassword";

        string IMigrationMetadata.Source => null;

        string IMigrationMetadata.Target => TargetModel;
    }
}
