/*
 * Wraps an Entity Framework ObjectContext save in phases that must be called in order:
 * DoBeforeSave, DoSave, then DoAfterSave, with DoAfterRollback restoring the context after a
 * failed save. DoBeforeSave reads the database's current @@DBTS value and snapshots each PocoBase
 * entry with its state and modified property names, calling BeforeSave on added and modified ones.
 * It then gathers the foreign-key constraints of every touched table and drops them through direct
 * SQL. DoSave saves directly when no table has inserts; otherwise it re-adds the new entities one
 * type at a time with IDENTITY_INSERT on and reseeds each identity column. DoAfterSave re-creates
 * the constraints, clears IsNew, copies fresh row versions into the entities and runs their
 * AfterSave hooks. The snapshot, constraint list and saved row version are shared between the
 * phases, and failures are logged with a detailed report and rethrown.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Core;
using System.Data.Entity.Core.Objects;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using Rendazo.MeinGeld.DatabaseAccess.ModelInterfaces;
using Rendazo.MeinGeld.DatabaseAccess.RepositoryInterfaces;
using Rendazo.MeinGeld.DatabaseAccess.UnitOfWorkInterfaces;
using Rendazo.Utils.Classes;
using Rendazo.Utils.Interfaces;

namespace Rendazo.MeinGeld.DatabaseAccess.UnitOfWork
{
    /// <summary>
    /// The unit of work passed in must also implement IDirectSql, because dropping and re-adding
    /// constraints, switching identity insert, reseeding and reading row versions all run as raw
    /// SQL through it.
    /// </summary>
    public class SaveChangesSupport : ISaveChangesSupport, IObjectContextSaveChangesSupport
    {
        /// <summary>
        /// Put in front of a logged value that looks invalid: a string longer than its MaxLength
        /// companion property, or a linked entity whose navigation property is null.
        /// </summary>
        private const string ErrorMarker = "*@error*";
        /// <summary>
        /// Put in front of a state report line whose entity also appears in the StateEntries of an
        /// UpdateException.
        /// </summary>
        private const string UpdateExceptionMarker = "*updEx* ";
        /// <summary>
        /// Prefix for every message this class writes to the log, and the frame around the full
        /// exception report.
        /// </summary>
        private const string GeneralMarker = "****";

        /// <summary>
        /// The same object as UnitOfWork, seen through IDirectSql. It is set once in the
        /// constructor and is never null afterwards.
        /// </summary>
        private readonly IDirectSql _directSql;

        /// <summary>
        /// Number of entity types that have Added entries, counted by CheckConstraintsToDrop. Each
        /// type group holds at most one Added state group, so this counts types, not entities. When
        /// it is zero, DoSave takes the plain SaveChanges path.
        /// </summary>
        private int _countInsertTables;

        public SaveChangesSupport(IUnitOfWork unitOfWork)
        {
            this.UnitOfWork = unitOfWork;
            this._directSql = unitOfWork as IDirectSql;
            if (this._directSql == null)
            {
                throw new ArgumentException("Der übergebene Parameter muss das Interface IDirectSql erfüllen.");
            }

            // A new instance reports success. DoBeforeSave and DoAfterSave set this to false on
            // entry and back to true only when they finish.
            this.CommitOk = true;
        }

        /// <summary>
        /// Must be called before DoSave and DoAfterRollback, which use ObjectContext directly.
        /// </summary>
        public void SetObjectContext(ObjectContext context)
        {
            this.ObjectContext = context;
        }

        public IUnitOfWork UnitOfWork { get; }

        public ObjectContext ObjectContext { get; private set; }

        public bool CommitOk { get; set; }

        /// <summary>
        /// Holds the exception of the last failing phase. DoBeforeSave and DoAfterSave clear it on
        /// entry; DoSave only sets it.
        /// </summary>
        public Exception LastException { get; private set; }

        /// <summary>
        /// Prepares the save. On failure the exception is stored and logged with the full report,
        /// then rethrown, and CommitOk stays false.
        /// </summary>
        public void DoBeforeSave()
        {
            this.LastException = null;
            this.CommitOk = false;

            try
            {
                // InitInfos must come first, because DropConstraints only walks the
                // DroppedConstraints list that InitInfos builds.
                this.InitInfos();
                this.DropConstraints();
                this.CommitOk = true;
            }
            catch (Exception ex)
            {
                this.LastException = ex;
                this.LogException(ex, "DoBeforeSave");
                throw;
            }
        }

        /// <summary>
        /// Returns the number of entries written. Example: with new entities of types A and B and a
        /// modified entity of type C, all Added entries are detached. Group A is re-added and
        /// saved, and that call also writes the C change, since SaveChanges saves everything still
        /// pending. Group B is saved next, and group C is skipped because it has no Added info. The
        /// result is the sum of both counts.
        /// </summary>
        public int DoSave(SaveOptions saveOptions)
        {
            // Problem:
            // ForeignKey Constraints (FK) sind dem InsertStatement nachgelagert. 
            // EF hat damit ein Problem, wenn in einem Graph eine n-m-Beziehung existiert, die FK-Constraints besitzt
            // In diesem Falle - wenn also mehrere Tabellen einen Insert-Graph bilden, hat die Unit of Work eine Ausnahme, die Constraints müssen geöffnet werden.
            // Dabei ist EF hoffnungslos mit den NavigationProperties überfordert.
            // Lösung ist also die Constraints wegzunehmen, Insert per SaveChanges ohne FKContstraints durchzuführen und nach SaveChanges die Constraints wieder einzuschalten.

            // Normal ausführen, wenn keine Inserts vorliegen
            try
            {
                // _countInsertTables comes from DoBeforeSave, so without that call this always
                // takes the plain path.
                if (this._countInsertTables < 1)
                {
                    return this.ObjectContext.SaveChanges(saveOptions);
                }

                var res = 0;
                {
                    // Im Falle von Inserts werden alle hinzugefügten Entities zunächst vom ObjectContext gelöst.
                    var stateEntries = this.UnitOfWork.GetObjectStateEntries(EntityState.Added);
                    foreach (var stateEntry in stateEntries)
                    {
                        stateEntry.ChangeState(EntityState.Detached);
                    }
                }
                // Jede Tabelle mit Inserts ist als Block zu behandeln
                {
                    // Groups keep the order in which the types first appear in the snapshot, which
                    // only holds PocoBase entities.
                    foreach (var typeGroup in this.SavedStateInfos.Infos.GroupBy(se => se.Entity?.GetType()))
                    {
                        // Types without inserts need no identity handling; their updates and
                        // deletes go out with the first SaveChanges call of the loop.
                        if (typeGroup.All(gr => gr.State != EntityState.Added))
                        {
                            continue;
                        }

                        IEntityRepository rep = this.UnitOfWork.GetRepositoryByEntityType(typeGroup.Key);
                        string tableName = rep.TableName;
                        // IDENTITY_INSERT lets the inserted rows carry explicit values in the
                        // identity column. SQL Server allows this for only one table per session
                        // at a time, so it is switched off in the finally below before the next
                        // type is handled.
                        this.SetIdentityOn(tableName);

                        string entitySetName = rep.EntitySetName;

                        var grInfo = typeGroup.GroupBy(se => se.State);
                        foreach (var grState in grInfo)
                        {
                            if (grState.Key == EntityState.Added)
                            {
                                foreach (var stateInfo in grState)
                                {
                                    // AddObject puts the detached entity back into the Added state
                                    // under its repository's entity set.
                                    this.ObjectContext.AddObject(entitySetName, stateInfo.Entity);
                                }
                            }
                        }

                        try
                        {
                            res += this.ObjectContext.SaveChanges(saveOptions);
                        }
                        finally
                        {
                            // Runs even when SaveChanges throws, so the table is not left with
                            // identity insert on.
                            this.SetIdentityOff(tableName);
                        }

                        // Runs only after a successful save of this type, so that later identity
                        // values continue above the highest key now stored.
                        this.SetMaxIdentity(tableName);
                    }
                }

                return res;
            }
            catch (Exception ex)
            {
                this.LastException = ex;
                this.LogException(ex, "DoSave");
                throw;
            }
        }

        /// <summary>
        /// Finishes a successful save. Constraints are re-created first; if that fails, the
        /// exception is logged and rethrown, and IsNew and the hooks stay untouched.
        /// </summary>
        public void DoAfterSave()
        {
            this.LastException = null;
            this.CommitOk = false;
            try
            {
                this.AddConstraints();
                this.ResetIsNew();
                try
                {
                    // Problem: Bei Commit im Repository:
                    // Nur nach erfolgreichem Save dürfen für die bearbeiteten Entities Funktionen von mir ausgelöst werden.
                    // Die Entities beinhalten aber TIMESTAMPS. Der Wert dieser TIMESTAMPS kann aber nur
                    // nach Commit von c# gelesen werden, da dabei die Tabelle per SQL gelesen werden muss.
                    // daher: Nach dem SaveChanges die RowVersion aller neu angelegten Tabellen nachladen wenn das Element RowversionColumn besitzt
                    this.UpdateRowVersion();
                    // SetIsDeleted and CallAfterSave share the inner try with UpdateRowVersion. If
                    // an earlier step throws, the rest are skipped, but the phase still counts as
                    // successful.
                    this.SetIsDeleted();
                    this.CallAfterSave();
                }
                catch (Exception)
                {
                    // Crasht im AfterSave weil es beim SelectSytax nicht unterstützte LINQ-Ausdrücke gibt, dann ignorieren!
                }

                // Reached even when the inner block threw, because its exceptions are discarded.
                this.CommitOk = true;
            }
            catch (Exception ex)
            {
                this.LastException = ex;
                this.LogException(ex, "DoAfterSave");
                throw;
            }
        }

        /// <summary>
        /// Rebuilds the context from the snapshot taken in DoBeforeSave, so that the same changes
        /// can be saved again. It does not touch CommitOk or LastException. Every snapshotted
        /// entity that is still tracked is first detached, then re-entered according to its saved
        /// state.
        /// </summary>
        public void DoAfterRollback()
        {
            // Entity is never null here, because SaveStateInfos only stores entries whose entity
            // is a PocoBase.
            foreach (var grInfo in this.SavedStateInfos.Infos.GroupBy(si => si.Entity!.GetType()))
            {
                IEntityRepository rep = this.UnitOfWork.GetRepositoryByEntityType(grInfo.Key);

                foreach (var info in grInfo)
                {
                    // The lookup decides whether the entity must be detached before it can be
                    // attached or added again; an untracked entity is re-entered directly.
                    ObjectStateEntry? stateEntry = this.UnitOfWork.GetObjectStateEntry(info.Entity!);
                    if (stateEntry != null)
                    {
                        this.ObjectContext.Detach(info.Entity);
                    }

                    switch (info.State)
                    {
                        case EntityState.Added:
                            // Zurücksetzen: Objekt hinzufügen
                            // Das entspricht eigentlich dem normalen Verhalten von ObjectContext.SaveChanges; nach misslungenem SaveChanges gibt es im ObjectContext
                            // die Entity ohnehin noch.
                            // Aber da ich den stateEntry neu abrufen muss, muss ich dann auch ein Add machen.
                            this.ObjectContext.AddObject(rep.EntitySetName, info.Entity);
                            break;
                        case EntityState.Deleted:
                            // Zurücksetzen: Objekt suchen und löschen (es ist gespeichert)
                            this.ObjectContext.AttachTo(rep.EntitySetName, info.Entity);
                            this.ObjectContext.DeleteObject(info.Entity);
                            break;
                        case EntityState.Modified:
                            // Zurücksetzen: Objekt suchen und die geänderten Eigenschaften setzen
                            // Der Attach resettet alle Änderungen, das geht bei uns schief, da dann die berechneten Properties wie IsNew ihren Wert verlieren und den Default wieder bekommen.
                            // Eine Änderung im EF-Treiber ist deshalb hier notwendig: In ObjectStateManager.AttachTo() ist folgender Code zu ändern
                            //  if (!this._preserveChanges || this._updatableCollectionFixupContext.IsGraphUpdate)
                            //  {
                            //      stateEntry.ResetModifiedToUnmodified();
                            //  } else if (!this._updatableCollectionFixupContext.IsAttachAll)
                            //  {
                            //      Good to go
                            //  }
                            //  else
                            //  { Exception warum nicht; }
                            // Die Änderung ist auf der Version EntityFramework.dll mit Version 6.0.0.0 und Datum 16.06.2015 19:39 implementiert.
                            // Wenn diese Version von EF auf dem Target angewandt wird, funktioniert das AttachTo mit anschließenden Einstellungen der Modified-Properties, denn damit
                            // bleiben beim Verwerfen die zuvor gelöschten Änderungen so bestehen, dass neu gesetzt, gespeichert und evtl. wieder verworfen werden kann.
                            this.ObjectContext.AttachTo(rep.EntitySetName, info.Entity);
                            // The entry fetched before the detach belongs to the old tracking, so
                            // the entry created by AttachTo is read again.
                            stateEntry = this.UnitOfWork.GetObjectStateEntry(info.Entity!);
                            // The entity is marked Modified, then each property name captured by
                            // SaveStateInfos is flagged, so that a later SaveChanges writes the
                            // same columns.
                            stateEntry.SetModified();
                            foreach (string prop in info.ModifiedProperties)
                            {
                                stateEntry.SetModifiedProperty(prop);
                            }
                            break;
                        // Unchanged and Detached entries need no restoring; being detached above
                        // is all that happens to them.
                        case EntityState.Detached:
                            break;
                        case EntityState.Unchanged:
                            break;
                        case EntityState.Detached | EntityState.Unchanged:
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Constraints to drop before and re-create after the save. CheckConstraintsToDrop builds
        /// this list, DropConstraintsOptimizer then works on it, and it stays null until
        /// DoBeforeSave runs.
        /// </summary>
        internal List<ForeignKeyDefExt> DroppedConstraints { get; private set; } = null!;

        /// <summary>
        /// Snapshot of the tracked entities, taken in DoBeforeSave; null before that, which
        /// LogException checks for.
        /// </summary>
        internal StateInfos SavedStateInfos { get; private set; } = null!;

        /// <summary>
        /// Database timestamp read before the save. UpdateRowVersion uses it as the lower bound for
        /// rows changed by this save.
        /// </summary>
        internal RowVersionInfo OldRowVersionInfo { get; private set; } = null!;

        /// <summary>
        /// The row version is read before anything is written, so every row the save touches will
        /// carry a larger value.
        /// </summary>
        private void InitInfos()
        {
            this.SaveRowVersion();
            // Materialised once, because the list is walked by both SaveStateInfos and
            // CheckConstraintsToDrop.
            var stateEntries = this.UnitOfWork.GetObjectStateEntries().ToList();
            this.SaveStateInfos(stateEntries);
            this.CheckConstraintsToDrop(stateEntries);
        }

        /// <summary>
        /// Resets and rebuilds the constraint list and the insert count from the current state
        /// entries. The repository lookup and foreign-key reads may throw, which ends DoBeforeSave
        /// before any constraint is dropped.
        /// </summary>
        private void CheckConstraintsToDrop(IEnumerable<ObjectStateEntry> stateEntries)
        {
            this.DroppedConstraints = new List<ForeignKeyDefExt>();
            this._countInsertTables = 0;
            // jede Tabelle: Constraints finden
            // Schwierigkeit: Bei Inserts.
            // Bei transient-fähigen Graphs ist für die Navigation Property im Update eine ForeignKey-Referenz notwendig, die Insert aber noch nicht durchgeführt ist.
            {
                // The key is null for entries without an entity; the repository lookup then
                // receives null.
                var typeGroups = stateEntries.GroupBy(se => se.Entity?.GetType());
                foreach (var typeGroup in typeGroups)
                {
                    string tableName = this.UnitOfWork.GetRepositoryByEntityType(typeGroup.Key).TableName;
                    var grInfo = typeGroup.GroupBy(se => se.State);
                    foreach (var grState in grInfo)
                    {
                        if (grState.Key == EntityState.Added)
                        {
                            // table enthält Inserts, mit Problemen der o.g. Art also ist der Constraint des aktuellen Inserts zu finden.
                            // Die Freigabe des Constraints also findet für diese Tabelle laufend statt.
                            // Das muss bereits im AddConstraints berücksichtigt werden, da auch der Insert noch nicht stattgefunden hat.
                            this._countInsertTables++;
                        }

                        // This runs once per state group, so a table with both Added and Modified
                        // entries is asked for its foreign keys twice. AddToDroppedConstraints
                        // drops the repeats.
                        this.AddToDroppedConstraints(tableName); // bei allen Statuses, um z.B. referenzierende Constraints auf alte RowVersion im Delete zu finden
                    }
                }
            }
            // The optimizer is given this instance and runs only after the list is complete.
            var optimizer = new DropConstraintsOptimizer(this);
            optimizer.Optimize();
        }

        private void SaveRowVersion()
        {
            var res = this._directSql.ExecuteStoreQuery<RowVersionInfo>(
                "SELECT 0 as PKey, @@DBTS as RowVersion, Cast(@@DBTS as bigint) as RowVersionLong");
            this.OldRowVersionInfo = res.OfType<RowVersionInfo>().First();
        }

        /// <summary>
        /// Only entries whose entity is a PocoBase are kept, and all others are ignored. Added and
        /// Modified entities get BeforeSave with property-change notification locked. An exception
        /// there is logged and skipped, so the save goes on with whatever values the entity then
        /// has.
        /// </summary>
        private void SaveStateInfos(IEnumerable<ObjectStateEntry> stateEntries)
        {
            this.SavedStateInfos = new StateInfos();
            foreach (ObjectStateEntry stateEntry in stateEntries)
            {
                if (stateEntry.Entity is PocoBase poco)
                {
                    if (stateEntry.State == EntityState.Added || stateEntry.State == EntityState.Modified)
                    {
                        // BeforeSave kann Werte ändern
                        poco.PropertyChangedLocked = true;
                        try
                        {
                            poco.BeforeSave();
                        }
                        catch (Exception e)
                        {
                            DefaultLogging.LogExceptionMessage(GeneralMarker + "Exception aufgetreten in SaveChangesSupport: poco.BeforeSave()");
                            DefaultLogging.Log(e);
                        }
                        finally
                        {
                            poco.PropertyChangedLocked = false;
                        }
                    }

                    var info = new StateInfo
                    {
                        Entity = poco,
                        State = stateEntry.State
                    };
                    this.SavedStateInfos.Add(info);
                    // Modified property names are kept only for Modified entries; DoAfterRollback
                    // and the log report rely on them.
                    if (info.State == EntityState.Modified)
                    {
                        info.ModifiedProperties.AddRange(stateEntry.GetModifiedProperties());
                    }
                }
            }
        }

        /// <summary>
        /// Applied to every snapshotted entity, including deleted and unchanged ones.
        /// </summary>
        private void ResetIsNew()
        {
            foreach (IStateInfo info in this.SavedStateInfos.Infos)
            {
                info.Entity.IsNew = false;
            }
        }

        /// <summary>
        /// The stack text is captured once and shared by all deleted entities; it is null when
        /// SaveStackOnDelete is off.
        /// </summary>
        private void SetIsDeleted()
        {
            string? strStackOnDelete = null;
            if (this.UnitOfWork.EntityRepositoryParameter.SaveStackOnDelete)
            {
                strStackOnDelete = Rendazo.Utils.Classes.Utils.GetStackAsString(int.MaxValue, 3).Trim();
            }

            foreach (IStateInfo info in this.SavedStateInfos.Infos.Where(s => s.State == EntityState.Deleted))
            {
                info.Entity.IsDeleted = true;
                info.Entity.DeleteSaveStack = strStackOnDelete;
            }
        }

        /// <summary>
        /// Each entity receives its own StateInfo. A failing hook is logged and the loop goes on,
        /// so one entity's error does not stop the hooks of the rest.
        /// </summary>
        private void CallAfterSave()
        {
            foreach (IStateInfo info in this.SavedStateInfos.Infos)
            {
                try
                {
                    info.Entity.AfterSave(info);
                }
                catch (Exception e)
                {
                    DefaultLogging.LogExceptionMessage(GeneralMarker + "Exception aufgetreten in SaveChangesSupport: poco.AfterSave()");
                    DefaultLogging.Log(e);
                }
            }
        }

        /// <summary>
        /// For each non-deleted entity type, reads the rows whose row version is above the one
        /// saved before the save, sorted by primary key, and copies each matching value into the
        /// entity. Example: with a saved value of 5000 and rows of ids 3 and 7 now at 5001 and
        /// 5002, an entity with id 7 receives 5002. An entity whose row did not change is not found
        /// and keeps its value.
        /// </summary>
        private void UpdateRowVersion()
        {
            // Join 2 Listen, am Ende wenn die PK übereinstimmen.
            // Den letzten Wert in SavedStateInfo.RowVersionInfo.RowVersionKey in die Poco abbuchen.
            if (!this.SavedStateInfos.Infos.Any())
            {
                return;
            }

            var typeGroups = this.SavedStateInfos.Infos.Where(i => i.State != EntityState.Deleted).GroupBy(i => i.Entity!.GetType());
            foreach (var typeGroup in typeGroups)
            {
                List<IStateInfo> grInfo = typeGroup.ToList();
                // The table and row version column names come from the first entity of the group;
                // the other entities of the same type are assumed to share them.
                string tableName = grInfo.First().Entity!.TableName;
                string nameOfPrimaryColumn = this.UnitOfWork.PocoKeySupport.ModelSetInfos.GetNameOfPrimaryColumn(tableName);
                // Tables without a known primary column are skipped, and their entities keep their
                // old row version.
                if (!string.IsNullOrEmpty(nameOfPrimaryColumn))
                {
                    string nameOfRowVersionColumn = grInfo.First().Entity!.RowVersionColumnName;
                    string command = "SELECT " + nameOfPrimaryColumn + " AS PKey, Cast(" + nameOfRowVersionColumn + " as bigint) as RowVersionLong, " + nameOfRowVersionColumn + " AS RowVersion " +
                        " FROM " + tableName +
                        " WHERE " + nameOfRowVersionColumn + " > " + this.OldRowVersionInfo.RowVersionLong.ToString() +
                        " ORDER BY " + nameOfPrimaryColumn;
                    IEnumerable<RowVersionInfo> operationResult = this._directSql.ExecuteStoreQuery<RowVersionInfo>(command).OfType<RowVersionInfo>();
                    // Sorted by the comparer without duplicates. Lookups below use one reused
                    // probe object whose PKey is set for each entity.
                    var alteredRows = new RendazoSortedList<RowVersionInfo>(Duplicates.NoDuplicates) { Comparer = new RowVersionInfoComparer<RowVersionInfo>() };
                    alteredRows.Load(operationResult, true, true);

                    var key = new RowVersionInfo();
                    foreach (IStateInfo info in grInfo)
                    {
                        key.PKey = info.Entity!.GetId();
                        int idx = alteredRows.IndexOf(key);
                        if (idx >= 0)
                        {
                            RowVersionInfo sqlVal = alteredRows[idx];
                            info.Entity.UpdateRowVersion(sqlVal.RowVersionLong);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds a table's foreign keys to DroppedConstraints, skipping keys already present by
        /// ForeignKeyDefExt equality. If the lookup throws, the log names the first null link found
        /// in the call chain, and the exception is rethrown.
        /// </summary>
        private void AddToDroppedConstraints(string tableName)
        {
            IEnumerable<ForeignKeyDefExt>? foreignKeys = null;
            try
            {
                foreignKeys = this.UnitOfWork.PocoKeySupport.ForeignKeyDefs.GetForeignKeys(tableName);
            }
            catch (Exception ex)
            {
                this.LogException(ex, "AddToDroppedConstraints");

                string strNullReference = "./.";
                if (this.UnitOfWork == null)
                {
                    strNullReference = nameof(this.UnitOfWork);
                }
                else if (this.UnitOfWork.PocoKeySupport == null)
                {
                    strNullReference = nameof(this.UnitOfWork.PocoKeySupport);
                }
                else if (this.UnitOfWork.PocoKeySupport.ForeignKeyDefs == null)
                {
                    strNullReference = nameof(this.UnitOfWork.PocoKeySupport.ForeignKeyDefs);
                }
                else if (foreignKeys == null)
                {
                    strNullReference = nameof(foreignKeys);
                }

                DefaultLogging.LogExceptionMessage(GeneralMarker + "Exception aufgetreten in SaveChangesSupport: AddToDroppedConstraints(" + tableName +
                                                   "); Null: " + strNullReference);
                throw;
            }

            // A null result means the table has no foreign keys to drop.
            if (foreignKeys is null)
            {
                return;
            }

            foreach (ForeignKeyDefExt foreignKey in foreignKeys)
            {
                if (!this.DroppedConstraints.Contains(foreignKey))
                {
                    this.DroppedConstraints.Add(foreignKey);
                }
            }
        }

        /// <summary>
        /// Runs the add statement of each dropped constraint. There is no catch per constraint, so
        /// the first failing statement ends the loop and its exception reaches DoAfterSave.
        /// </summary>
        private void AddConstraints()
        {
            foreach (ForeignKeyDefExt constraint in this.DroppedConstraints)
            {
                this._directSql.ExecuteStoreCommand(constraint.AddConstraintStatement());
            }
        }

        /// <summary>
        /// A failing drop is logged briefly, without the full report, and the loop moves on to the
        /// next constraint. The constraint stays in DroppedConstraints and is still re-added after
        /// the save.
        /// </summary>
        private void DropConstraints()
        {
            foreach (ForeignKeyDefExt foreignKeyDef in this.DroppedConstraints)
            {
                try
                {
                    this._directSql.ExecuteStoreCommand(foreignKeyDef.DropConstraintStatement());
                }
                catch (Exception ex)
                {
                    this.LogException(ex, "Constraint " + foreignKeyDef.KeyDef.ConstraintTableName + "." + foreignKeyDef.KeyDef.ConstraintName + " konnte nicht entfernt werden.", false);
                }
            }
        }

        private void SetIdentityOn(string tableName)
        {
            this._directSql.ExecuteStoreCommand("SET IDENTITY_INSERT " + tableName + " ON");
        }

        private void SetIdentityOff(string tableName)
        {
            this._directSql.ExecuteStoreCommand("SET IDENTITY_INSERT " + tableName + " OFF");
        }

        /// <summary>
        /// Reseeds the identity column one above the highest stored id. Example: GetMaxId returns
        /// 41, so the column is altered to IDENTITY (42, 1).
        /// </summary>
        private void SetMaxIdentity(string tableName)
        {
            int maxIdentity = this.UnitOfWork.PocoKeySupport.IdGenerator.GetMaxId(tableName);
            ++maxIdentity;
            string pkName = this.UnitOfWork.PocoKeySupport.ModelSetInfos.GetNameOfPrimaryColumn(tableName);
            this._directSql.ExecuteStoreCommand("ALTER TABLE [" + tableName + "] ALTER COLUMN [" + pkName + "] IDENTITY (" + maxIdentity +
                                                ", 1)");
        }

        /// <summary>
        /// Logs a short message, with the exception when there is one. When fullInfo is true it
        /// also writes a report with the unit of work, the last failed SQL, the dropped constraints
        /// and every snapshotted change. Errors while the report is built are suppressed, and the
        /// finally still logs whatever was gathered, closed by the end marker.
        /// </summary>
        private void LogException(Exception? ex, string comment, bool fullInfo = true)
        {
            if (ex == null)
            {
                DefaultLogging.LogExceptionMessage(GeneralMarker + "Logging in SaveChangesSupport: " + comment);
            }
            else
            {
                DefaultLogging.LogExceptionMessage(GeneralMarker + "Exception aufgetreten in SaveChangesSupport: " + comment);
                DefaultLogging.Log(ex);
            }

            if (!fullInfo)
            {
                return;
            }

            var sb = new StringBuilder();
            try
            {
                // Indent depth for the nested sections; each nested block raises it by one and
                // lowers it again when done.
                int level = 0;
                sb.AppendLine();
                sb.AppendLine(GeneralMarker + " Exception-Info-Start " + GeneralMarker);
                sb.AppendLine();
                sb.AppendLine("UnitOfWork: " + this.UnitOfWork.Name + "; Hashcode " + this.UnitOfWork.GetHashCode().ToString() + "; Disposed " +
                              this.UnitOfWork.Disposed.ToString());
                if (!string.IsNullOrEmpty(this._directSql.LastFailedStoreCommand))
                {
                    sb.AppendLine("LastCommand: \"" + this._directSql.LastFailedStoreCommand + "\"");
                }

                if (!string.IsNullOrEmpty(this._directSql.LastFailedStoreQuery))
                {
                    sb.AppendLine("LastQuery: \"" + this._directSql.LastFailedStoreQuery + "\"");
                }

                // DroppedConstraints may still be null when the failure happens before InitInfos
                // completes.
                if (this.DroppedConstraints != null && this.DroppedConstraints.Any())
                {
                    sb.AppendLine("DroppedConstraints: " + this.DroppedConstraints.Count.ToString());
                    level++;
                    foreach (ForeignKeyDef? kd in this.DroppedConstraints.Select(c => c.KeyDef))
                    {
                        sb.AppendLine(this.GetIndent(level) + kd.ConstraintName + ": " + kd.ConstraintTableName + "-" + kd.ColumnName + " --> " +
                                      kd.UniqueConstraintTableName + "-" + kd.UniqueColumnName);
                    }

                    level--;
                    sb.AppendLine();
                }

                // OutputUpdateException fills this list, and the state listing below uses it to
                // mark the entities the UpdateException names.
                var pocoList = new List<IPocoBase>();
                this.OutputUpdateException(sb, ex, pocoList);

                if (this.SavedStateInfos == null)
                {
                    sb.AppendLine("StateInfos not saved yet");
                }
                else
                {
                    sb.AppendLine("StateInfos: " + this.SavedStateInfos.Count.ToString());
                    // Groups by table name, with "n/a" for entries without an entity. The key is
                    // also matched against ConstraintTableName to find the linked tables.
                    foreach (var typeGroup in this.SavedStateInfos.Infos.GroupBy(se => se.Entity != null ? se.Entity.TableName : "n/a"))
                    {
                        level++;
                        sb.AppendLine(this.GetIndent(level) + "Table " + typeGroup.Key + ": " + typeGroup.Count().ToString() + " Changes");
                        foreach (var info in typeGroup)
                        {
                            level++;
                            // Example line at depth 2: four spaces, then "*updEx* State: Added;
                            // PKey: 12" when the entity was named in the UpdateException.
                            sb.AppendFormat(CultureInfo.InvariantCulture, "{0}{1}State: {2}; PKey: {3}", this.GetIndent(level), pocoList.Contains(info.Entity) ? UpdateExceptionMarker : "", info.State, this.GetIdString(info.Entity));
                            if (info.State == EntityState.Added)
                            {
                                sb.Append(this.GetAddedPropertyInfos(info));
                            }
                            else if (info.State == EntityState.Modified)
                            {
                                sb.Append(this.GetModifiedPropertyInfos(info));
                            }

                            sb.AppendLine();

                            string exceptionInfo = info.Entity.ExceptionInfo;
                            if (!string.IsNullOrEmpty(exceptionInfo))
                            {
                                sb.AppendLine(this.GetIndent(level) + "Info: \"" + exceptionInfo + "\"");
                            }

                            // Deleted entities get no linked-entity lines; for the rest, each
                            // foreign-key link shows its target table, id and whether the
                            // navigation property is set.
                            if (info.State != EntityState.Deleted)
                            {
                                var navProps = info.Entity.GetLinkedEntities(LinkedEntityType.ForeignKey, this.UnitOfWork.GetLinkedEntitiesSkipsNullSets)
                                    .ToList();
                                if (navProps.Any())
                                {
                                    level++;
                                    foreach (ILinkedEntity linked in navProps)
                                    {
                                        // The target table comes from the first foreign key whose
                                        // constraint table is this group's table and whose column
                                        // is the link's id name, or "n/a" when none matches.
                                        ForeignKeyDefExt? fkDef = this.UnitOfWork.PocoKeySupport.ForeignKeyDefs.ForeignKeys
                                            .FirstOrDefault(fk => fk.KeyDef.ConstraintTableName == typeGroup.Key && fk.KeyDef.ColumnName == linked.IdName);
                                        string linkedTo = fkDef == null ? "n/a" : fkDef.KeyDef.UniqueConstraintTableName;
                                        string linkedInfo = linkedTo + "; " +
                                                       linked.IdName + "=" + linked.Id.ToString() + "; " +
                                                       "NavProp " + (linked.Entity is null ? ErrorMarker + " null" : "ok");
                                        sb.AppendLine(this.GetIndent(level) + "LinkedTo " + linkedInfo);
                                    }

                                    level--;
                                }
                            }

                            level--;
                        }

                        level--;
                        sb.AppendLine();
                    }
                }

                sb.AppendLine();
            }
            catch (Exception)
            {
                // unterdrücken
            }
            finally
            {
                sb.AppendLine(GeneralMarker + " Exception-Info-Ende " + GeneralMarker);
                sb.AppendLine();
                DefaultLogging.LogExceptionMessage(sb.ToString());
            }
        }

        /// <summary>
        /// Only acts on UpdateException. It lists each failing state entry, numbered from 1,
        /// collects their PocoBase entities into the list and copies the exception's Data pairs.
        /// Errors on single entries are suppressed, so the listing goes on.
        /// </summary>
        private void OutputUpdateException(StringBuilder sb, Exception? ex, List<IPocoBase> entities)
        {
            if (!(ex is UpdateException up))
            {
                return;
            }

            sb.AppendLine("UpdateException - StateEntries");
            int index = 0;
            foreach (ObjectStateEntry stateEntry in up.StateEntries)
            {
                index++;
                try
                {
                    var pocoBase = stateEntry.Entity as IPocoBase;
                    if (pocoBase != null)
                    {
                        entities.Add(pocoBase);
                    }

                    sb.AppendFormat(CultureInfo.InvariantCulture, "  {0}. State: {1}; {2} PKey: {3}", index, stateEntry.State, stateEntry.Entity?.GetType().Name ?? "n/a", this.GetIdString(pocoBase));
                    sb.AppendLine();
                }
                catch (Exception)
                {
                    // unterdrücken
                }
            }

            sb.AppendLine();
            try
            {
                if (up.Data.Count > 0)
                {
                    sb.AppendLine("UpdateException - Data");
                    foreach (object key in up.Data.Keys)
                    {
                        sb.AppendLine("  " + key + "=" + up.Data[key]);
                    }

                    sb.AppendLine();
                }
            }
            catch (Exception)
            {
                // unterdrücken
            }
        }

        private string GetAddedPropertyInfos(IStateInfo info)
        {
            Type type = info.Entity!.GetType();
            var modSetInfos = type.GetProperties()
                .Where(p => p.DeclaringType == type)
                .Where(p => p.CanWrite && p.GetSetMethod() != null && p.GetSetMethod()!.IsVirtual)
                .Where(p => !IgnoreProps.Contains(p.Name))
                .Where(p => !PocoBase.NavProperty(p.Name))
                .ToList();
            var sb = new StringBuilder();
            foreach (PropertyInfo propInfo in modSetInfos)
            {
                string propInfoString = string.Empty;
                try
                {
                    object? value = propInfo.GetValue(info.Entity, null);
                    if (value == null)
                    {
                        continue;
                    }

                    if (propInfo.PropertyType == typeof(string))
                    {
                        int l = value.ToString()!.Length;
                        var propInfoMax = type.GetProperty(propInfo.Name + "MaxLength");
                        int max = -1;
                        if (propInfoMax != null)
                        {
                            max = (int?)propInfoMax.GetValue(info.Entity, null) ?? -1;
                        }

                        string errMarker = l > 0 && max > 0 && l > max ? ErrorMarker : "";
                        propInfoString = " (" + errMarker + "L=" + l.ToString() + "/" + max.ToString() + ")";
                    }
                }
                catch (Exception ex)
                {
                    propInfoString = " Ex: " + ex.Message;
                }

                sb.Append(" " + propInfo.Name + propInfoString + ",");
            }

            // The last trailing comma is trimmed; with no listed property the result is just ";
            // Fields:".
            return "; Fields:" + sb.ToString().TrimEnd(new[] { ',' });
        }

        /// <summary>
        /// Builds the same field text for the names saved as modified. A null string gives L=-1, a
        /// non-string property or an unknown name is listed by name only, and an empty list returns
        /// an empty string.
        /// </summary>
        private string GetModifiedPropertyInfos(IStateInfo info)
        {
            if (info.ModifiedProperties.Any())
            {
                Type type = info.Entity!.GetType();
                var sb = new StringBuilder();
                foreach (string propName in info.ModifiedProperties)
                {
                    PropertyInfo propInfo = type.GetProperty(propName);
                    string? propInfoString = string.Empty;
                    try
                    {
                        if (propInfo != null && propInfo.PropertyType == typeof(string))
                        {
                            int l = propInfo.GetValue(info.Entity, null)?.ToString()!.Length ?? -1;
                            var propInfoMax = type.GetProperty(propName + "MaxLength");
                            int max = -1;
                            if (propInfoMax != null)
                            {
                                max = (int?)propInfoMax.GetValue(info.Entity, null) ?? -1;
                            }

                            string errMarker = l > 0 && max > 0 && l > max ? ErrorMarker : "";
                            propInfoString = " (" + errMarker + "L=" + l.ToString() + "/" + max.ToString() + ")";
                        }
                    }
                    catch (Exception ex)
                    {
                        propInfoString = " Ex: " + ex.Message;
                    }

                    sb.Append(" " + propName + propInfoString + ",");
                }

                return "; Fields:" + sb.ToString().TrimEnd(new[] { ',' });
            }

            return string.Empty;
        }

        /// <summary>
        /// Two spaces per level; level 0 gives an empty string.
        /// </summary>
        private string GetIndent(int level)
        {
            return "".PadLeft(level * 2);
        }

        /// <summary>
        /// Returns "null" when there is no entity or it has no id; otherwise the id in invariant
        /// culture.
        /// </summary>
        private string GetIdString(IPocoBase? entity)
        {
            if (entity is null || !entity.HasId())
            {
                return "null";
            }

            return entity.GetId().ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Property names left out of the added-entity field listing.
        /// </summary>
        private static readonly string[] IgnoreProps = { "SSMA_TimeStamp" };
    }
}
