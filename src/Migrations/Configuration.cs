/*
 * Migrations settings for the plug-in's local database. There are no explicit migration classes:
 * automatic migrations bring the schema up to the current model when the first context opens.
 */
using System.Data.Entity.Migrations;
using Brarovo.Front.Api.EfstaEs.DAL;

namespace Brarovo.Front.Api.EfstaEs.Migrations
{
    internal sealed class Configuration : DbMigrationsConfiguration<PluginDbContext>
    {
        public Configuration()
        {
            AutomaticMigrationsEnabled = true;
        }
    }
}
