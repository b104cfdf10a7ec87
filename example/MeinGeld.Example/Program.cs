/*
 * Runs the library end to end against one database file. If the file is missing it is created with
 * its schema. A UnitOfWorkProvider is built whose factory opens a new ObjectContext on each call,
 * and it gets the model's entity sets from a short-lived context before the first unit of work is
 * requested. The program then prints the provider's foreign keys and each Konto with its
 * Buchungen. Last, it adds one Konto with one Buchung, saves, and counts the Buchung rows with
 * direct SQL.
 */
using System;
using System.IO;
using System.Linq;
using Rendazo.MeinGeld.DatabaseAccess.ModelInterfaces;
using Rendazo.MeinGeld.DatabaseAccess.UnitOfWork;
using Rendazo.MeinGeld.DatabaseAccess.UnitOfWorkInterfaces;

namespace MeinGeld.Example
{
/// <summary>
/// Opens units of work on a database file (the first argument, or a new one) and shows what the library does.
/// </summary>
internal static class Program
{
    private static void Main(string[] args)
    {
        // Without an argument, a GUID in "N" form makes the temp file name unique, so that file
        // does not exist yet and the next step creates it.
        string file = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "MeinGeld-" + Guid.NewGuid().ToString("N") + ".sdf");
        if (!File.Exists(file)) {
            MeinGeldModel.CreateDatabase(file);
            Console.WriteLine("New database " + file);
        }

        using (var provider = new UnitOfWorkProvider(() => MeinGeldModel.CreateObjectContext(file))) {
            // This context serves only to read the mapping metadata, and it is disposed right
            // away. ModelSetInfos copies what it needs into its own list and dictionary in its
            // constructor, so it does not depend on the context afterwards.
            using (var context = MeinGeldModel.CreateObjectContext(file)) {
                provider.ModelSetInfos = new ModelSetInfos(context);
            }

            IUnitOfWork unitOfWork = provider.GetUnitOfWork();
            // The null-forgiving operator assumes ForeignKeyDefs has been filled by the time the
            // first unit of work exists.
            foreach (ForeignKeyDefExt foreignKey in provider.ForeignKeyDefs!.ForeignKeys) {
                Console.WriteLine($"Foreign key {foreignKey.KeyDef.ConstraintTableName}.{foreignKey.KeyDef.ColumnName} -> {foreignKey.KeyDef.UniqueConstraintTableName}.{foreignKey.KeyDef.UniqueColumnName}");
            }

            var konten = unitOfWork.GetRepository<Konto>();
            var buchungen = unitOfWork.GetRepository<Buchung>();
            foreach (Konto konto in konten.GetAll()) {
                Console.WriteLine($"Konto {konto.Id} {konto.Name}: {konto.Buchungen.Count()} Buchungen, Saldo {konto.Buchungen.Sum(b => b.Betrag)}");
            }

            var depot = unitOfWork.CreateObject<Konto>();
            depot.Name = "Depot";
            konten.Add(depot);
            var kauf = unitOfWork.CreateObject<Buchung>();
            // Setting Konto also copies depot.Id into KontoId. This works before Save because
            // CreateObject gives new entities their ids.
            kauf.Konto = depot;
            kauf.Text = "Kauf";
            kauf.Betrag = -100m;
            // Id and RowVersion are read after Save, so the line shows the values the save left on
            // the two new entities.
            Console.WriteLine($"Saved {unitOfWork.Save()} entities: Konto {depot.Id}, Buchung {kauf.Id} with rowversion {kauf.RowVersion}");
            // The cast throws InvalidCastException if the unit of work's type does not implement
            // IDirectSql.
            var directSql = (IDirectSql)unitOfWork;
            // ExecuteStoreQuery returns a non-generic ObjectResult, so OfType<int> types the rows
            // before Single takes the one count.
            Console.WriteLine($"{directSql.ExecuteStoreQuery<int>("SELECT COUNT(*) FROM Buchung").OfType<int>().Single()} Buchungen in the database");
        }
    }
}
}
