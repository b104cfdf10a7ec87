using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Core;
using System.Data.Entity.Core.Objects;

namespace Rendazo.MeinGeld.DatabaseAccess.UnitOfWorkInterfaces
{
/// <summary>
/// Steps of a save that ObjectContextAdapter.SaveChanges runs inside its transaction.
/// </summary>
public interface IObjectContextSaveChangesSupport
{
    void SetObjectContext(ObjectContext context);

    void DoBeforeSave();

    int DoSave(SaveOptions saveOptions);

    void DoAfterSave();

    void DoAfterRollback();

    bool CommitOk { get; }

    Exception LastException { get; }
}

public interface ISaveChangesSupport
{
    IUnitOfWork UnitOfWork { get; }
}

/// <summary>
/// One entity of a save and its state.
/// </summary>
public interface IStateInfo
{
    EntityState State { get; }

    IPocoBase Entity { get; }

    List<string> ModifiedProperties { get; }
}

public interface IStateInfos
{
    IEnumerable<IStateInfo> Infos { get; }

    bool SummarizedWithModifiedProperties { get; set; }

    ISummarizedStateInfos SummarizedInfos { get; }

    int Count { get; }
}

public interface ISummarizedStateInfos
{
    int NewCount { get; }

    int DeleteCount { get; }

    int ModifiedCount { get; }

    bool IsModified(string fieldName);
}

/// <summary>
/// Raised when the connection for a save can't be opened; WhatNext tells the unit of work what to do.
/// </summary>
public class ExceptionOnOpenConnectionForSaveArgs : EventArgs
{
    public enum ToDo
    {
        Throw,
        Retry,
        Ignore
    }

    public ExceptionOnOpenConnectionForSaveArgs(Exception exception)
    {
        Exception = exception;
    }

    public Exception Exception { get; }

    public int RetryCount { get; set; }

    public int SleepMs { get; set; }

    public ToDo WhatNext { get; set; }
}

public delegate void ConflictsOnSaveDelegate(object sender, ConflictsOnSaveEventArgs e);

/// <summary>
/// Another unit of work saved entities that this one holds changed.
/// </summary>
public class ConflictsOnSaveEventArgs : EventArgs
{
    public ConflictsOnSaveEventArgs(string nameOfOtherUnitOfWork, IEnumerable<EntityKey> keys)
    {
        NameOfOtherUnitOfWork = nameOfOtherUnitOfWork;
        Keys = keys;
    }

    public string NameOfOtherUnitOfWork { get; }

    public IEnumerable<EntityKey> Keys { get; }

    /// <summary>
    /// true: the repositories of this unit of work are not told of the other's save.
    /// </summary>
    public bool SuppressRepositoryInformation { get; set; }
}

public class InvalidUnitOfWorkThreadException : Exception
{
    public InvalidUnitOfWorkThreadException(string message) : base(message)
    {
    }
}

public class UnitOfWorkSaveException : Exception
{
    public UnitOfWorkSaveException(string message) : base(message)
    {
    }
}
}
