using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;
using System.Data.Entity.Core.Objects;
using System.Data.Entity.Infrastructure;
using System.IO;
using System.Linq;
using Rendazo.MeinGeld.DatabaseAccess.UnitOfWork;
using Rendazo.MeinGeld.DatabaseAccess.UnitOfWorkInterfaces;
using SqlCeStandIn;

namespace MeinGeld.Example
{
public class Konto : PocoBase
{
    public string Name { get; set; } = null!;

    public byte[] SSMA_TimeStamp { get; set; } = null!;

    /// <summary>the Buchungen of this Konto in its unit of work</summary>
    public IEnumerable<Buchung> Buchungen => DependendSet<Buchung>(b => b.KontoId == Id);

    /// <summary>what the last save did with this Konto</summary>
    [NotMapped]
    public EntityState? LastSavedState { get; private set; }

    public override void BeforeSave()
    {
        Name = Name.Trim();
    }

    public override void AfterSave(IStateInfo stateInfo)
    {
        LastSavedState = stateInfo.State;
    }
}

public class Buchung : PocoBase
{
    public int KontoId { get; set; }

    private Konto _konto = null!;

    /// <summary>the Konto; setting it sets KontoId too, since ids are given before the save</summary>
    public Konto Konto
    {
        get => _konto;
        set {
            _konto = value;
            KontoId = value?.Id ?? KontoId;
        }
    }

    public string? Text { get; set; }

    public decimal Betrag { get; set; }

    public byte[] SSMA_TimeStamp { get; set; } = null!;
}

/// <summary>
/// The caller's part: the model of Konto and Buchung, the ObjectContext for UnitOfWorkProvider, the schema.
/// </summary>
public static class MeinGeldModel
{
    private static readonly DbCompiledModel Compiled;

    static MeinGeldModel()
    {
        DbConfiguration.SetConfiguration(new CeConfiguration());
        var builder = new DbModelBuilder();
        builder.Entity<Konto>().ToTable("Konto").HasKey(k => k.Id);
        builder.Entity<Konto>().Property(k => k.Id).HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
        builder.Entity<Konto>().Property(k => k.SSMA_TimeStamp).IsRowVersion();
        builder.Entity<Buchung>().ToTable("Buchung").HasKey(b => b.Id);
        builder.Entity<Buchung>().Property(b => b.Id).HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
        builder.Entity<Buchung>().Property(b => b.SSMA_TimeStamp).IsRowVersion();
        builder.Entity<Buchung>().HasRequired(b => b.Konto).WithMany().HasForeignKey(b => b.KontoId);
        Compiled = builder.Build(new DbProviderInfo(CeConfiguration.InvariantName, "4.0")).Compile();
    }

    public static ObjectContext CreateObjectContext(string file)
    {
        return Compiled.CreateObjectContext<ObjectContext>(new CeConnection("Data Source=" + file));
    }

    /// <summary>
    /// Creates the tables of Schema.sql, with their first rows, in a new database file.
    /// </summary>
    public static void CreateDatabase(string file)
    {
        string schema = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Schema.sql"));
        using (var connection = new CeConnection("Data Source=" + file)) {
            connection.Open();
            foreach (string statement in schema.Split(';').Where(s => s.Trim().Length > 0)) {
                using (var command = connection.CreateCommand()) {
                    command.CommandText = statement;
                    command.ExecuteNonQuery();
                }
            }
        }
    }
}
}
