/*
 * Reads the seeded Konto and Buchung rows back through a repository, first through Entity
 * Framework queries. It then reads them through the direct SQL path under all four combinations of
 * own data mapping and last row version. Every path is expected to return the same values, row
 * versions and unit of work.
 */
using System;
using System.Linq;
using MeinGeld.Example;
using Rendazo.MeinGeld.DatabaseAccess.UnitOfWorkInterfaces;
using Xunit;

namespace Rendazo.MeinGeld.DatabaseAccess.Tests
{
/// <summary>
/// Reads through a repository, on the rows of the example's schema.
/// </summary>
public class RepositoryReadTests : IDisposable
{
    private readonly TestDb _db = new TestDb();

    public void Dispose() => _db.Dispose();

    [Fact]
    public void Repository_ReadsTheRowsThroughEntityFramework()
    {
        var konten = _db.Provider.GetUnitOfWork().GetRepository<Konto>();

        // The seed order is Girokonto, Sparbuch, Bargeld for ids 1, 2 and 3; GetById with the
        // missing id 9 gives null instead of throwing.
        Assert.Equal(new[] { "Girokonto", "Sparbuch", "Bargeld" }, konten.GetAll().Select(k => k.Name));
        Assert.Equal(2, konten.GetById(2).Id);
        Assert.Equal("Sparbuch", konten.GetById(2).Name);
        Assert.Null(konten.GetById(9));
        Assert.Equal(new[] { 2 }, konten.Where(k => k.Name.StartsWith("S")).Select(k => k.Id));
        // The string overload of Where filters like the lambda one; the escaped quotes form the
        // string literal inside the expression.
        Assert.Equal(new[] { 3 }, konten.Where("Name == \"Bargeld\"").Select(k => k.Id));
        Assert.Equal(3, konten.Count());
        Assert.True(konten.Any(k => k.Id == 3));
        Assert.Equal("Girokonto", konten.First().Name);
        Assert.Equal(new[] { 1, 2, 3 }, konten.Select(k => k.Id));
        Assert.All(konten.GetAll(), k => Assert.False(k.IsNew));
    }

    [Theory]
    [InlineData(false, false)]
    [InlineData(true, false)]
    [InlineData(false, true)]
    [InlineData(true, true)]
    public void Repository_ReadsTheSameRowsByDirectSql(bool ownDataMapping, bool lastRowVersion)
    {
        IUnitOfWork unitOfWork = _db.Provider.GetUnitOfWork();
        unitOfWork.EntityRepositoryParameter.UseDirectSqlForRead = true;
        unitOfWork.EntityRepositoryParameter.UseOwnDataMapping = ownDataMapping;
        unitOfWork.EntityRepositoryParameter.UseLastRowVersion = lastRowVersion;

        var buchungen = unitOfWork.GetRepository<Buchung>();

        Assert.Equal(new[] { "Gehalt", "Miete", "Zinsen" }, buchungen.GetAll().Select(b => b.Text));
        Assert.Equal(new[] { 2500m, -900m, 12.5m }, buchungen.Select(b => b.Betrag));
        Assert.Equal(1, buchungen.GetById(2).KontoId);
        // Whichever way a row was read, it must have a positive row version, not count as new, and
        // belong to the unit of work that read it.
        Assert.All(buchungen.GetAll(), b => Assert.True(b.RowVersion > 0 && !b.IsNew && b.UnitOfWork == unitOfWork));
    }
}
}
