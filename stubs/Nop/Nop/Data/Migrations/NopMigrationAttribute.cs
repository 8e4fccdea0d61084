// Stand-in for nopCommerce: written from how the plug-in calls it.
using System.Globalization;
using FluentMigrator;

namespace Nop.Data.Migrations;

/// <summary>A migration whose version is its date; Installation ones run when their plug-in is installed.</summary>
[AttributeUsage(AttributeTargets.Class)]
public class NopMigrationAttribute : MigrationAttribute
{
    public NopMigrationAttribute(string dateTime, string description, MigrationProcessType targetMigrationProcess = MigrationProcessType.NoMatter)
        : base(DateTime.ParseExact(dateTime, "yyyy/MM/dd HH:mm:ss:fffffff", CultureInfo.InvariantCulture).Ticks, description)
    {
        TargetMigrationProcess = targetMigrationProcess;
    }

    public MigrationProcessType TargetMigrationProcess { get; }
}
