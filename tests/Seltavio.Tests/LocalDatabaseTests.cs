/*
 * Runs the counting, paging and deleting statements against sp_facebook rows saved by crawling,
 * each scoped by user_id, while a second user's rows must stay untouched. CrawlAllAsync saves four
 * profiles for a fresh user and spreads their new_time values, so ORDER BY new_time DESC has a
 * fixed order. Page and Count wrap the SELECTs and hand back the ids or the total for the
 * assertions.
 */
namespace Seltavio.Tests;

/// <summary>
/// The record and share windows' SQL, as they build it, run through CelSqlite on rows that
/// Crawling saved.
/// </summary>
[Collection("stand-in")]
public class LocalDatabaseTests(StandInFixture fx)
{
    /// <summary>
    /// LIMIT start, count is SQLite's offset-then-count form, so Page(u, 2, 2) skips the newest two
    /// rows and returns the next two ids.
    /// </summary>
    private static List<string> Page(string userId, int start, int count)
    {
        List<string> ids = [];
        string sql = string.Format("SELECT fb_id, name, email, phone, address, category, websites, instagram, twitter, tiktok, youtube, linkedin, line, url, introduction, datetime(new_time, 'unixepoch', 'localtime') AS crawling_time FROM sp_facebook WHERE user_id='{0}' ORDER BY new_time DESC LIMIT {1}, {2}", userId, start, count);
        new CelSqlite().Query(sql, reader =>
        {
            while (reader.Read())
            {
                ids.Add(reader["fb_id"].ToString()!);
            }
        });
        return ids;
    }

    private static int Count(string userId)
    {
        int total = -1;
        // Scalar passes the count to the callback, and total stays -1 if the callback is never
        // called.
        new CelSqlite().Scalar(string.Format("SELECT count(1) AS total FROM sp_facebook WHERE user_id='{0}'", userId), rows => total = rows);
        return total;
    }

    /// <summary>Crawls all four profiles, each a second newer than the one before.</summary>
    private async Task<string> CrawlAllAsync()
    {
        string userId = await fx.SignInNewUserAsync();
        string[] slugs = ["rosa.bakery", "tom.baker", "green.cafe", "anna.lee"];
        await fx.CrawlAsync(slugs);
        for (int i = 0; i < slugs.Length; i++)
        {
            // Worked example: with four slugs, rosa.bakery moves back 4 seconds, tom.baker 3,
            // green.cafe 2 and anna.lee 1. That makes anna.lee (100004) newest and rosa.bakery
            // (100001) oldest even when all four were saved in the same second.
            new CelSqlite().Excute($"UPDATE sp_facebook SET new_time=new_time-{slugs.Length - i} WHERE user_id='{userId}' AND url LIKE '%/{slugs[i]}'");
        }
        return userId;
    }

    [Fact]
    public async Task RecordWindowCountsAndPagesOnlyTheUsersRowsNewestFirst()
    {
        string userId = await CrawlAllAsync();
        // A second user saving rosa.bakery puts the same profile under another user_id, which the
        // count and the pages must ignore.
        await fx.SignInNewUserAsync();
        await fx.CrawlAsync("rosa.bakery");

        Assert.Equal(4, Count(userId));
        Assert.Equal(["100004", "100003"], Page(userId, 0, 2));
        Assert.Equal(["100002", "100001"], Page(userId, 2, 2));
        // Offset 4 is past the last row, so the page is empty.
        Assert.Empty(Page(userId, 4, 2));
    }

    [Fact]
    public async Task RecordWindowDeletesTheSelectedProfilesOfThisUser()
    {
        string userId = await CrawlAllAsync();
        string other = await fx.SignInNewUserAsync();
        await fx.CrawlAsync("rosa.bakery");

        // The quoted id list is appended after "IN(", and Excute returns the number of rows
        // deleted, two here.
        int deleted = new CelSqlite().Excute(string.Format("DELETE FROM sp_facebook WHERE user_id='{0}' AND fb_id IN(", userId) + "'100001','100003')");
        Assert.Equal(2, deleted);
        Assert.Equal(["100004", "100002"], Page(userId, 0, 100));
        // The other user's copy of rosa.bakery survives the delete.
        Assert.Equal(1, Count(other));
    }

    [Fact]
    public async Task ClearingInvalidDataKeepsRowsWithAnyContactDetail()
    {
        string userId = await CrawlAllAsync();

        // Only anna.lee (100004) has a score below 1, and running the delete again removes
        // nothing.
        Assert.Equal(1, new CelSqlite().Excute(string.Format("DELETE FROM sp_facebook WHERE user_id='{0}' AND score<1", userId)));
        Assert.Equal(["100003", "100002", "100001"], Page(userId, 0, 100));
        Assert.Equal(0, new CelSqlite().Excute(string.Format("DELETE FROM sp_facebook WHERE user_id='{0}' AND score<1", userId)));
    }

    [Fact]
    public async Task ShareWindowCountsTodaysRowsByLocalDate()
    {
        string userId = await CrawlAllAsync();
        // Moving one row back by a day leaves three rows whose local date is today.
        new CelSqlite().Excute($"UPDATE sp_facebook SET new_time=new_time-86400 WHERE user_id='{userId}' AND fb_id='100001'");

        // Both sides use 'localtime', so "today" follows the machine's local date rather than UTC.
        string sql = $"SELECT count(1) FROM sp_facebook WHERE user_id='{userId}' AND strftime('%Y-%m-%d', new_time, 'unixepoch', 'localtime')=DATE('now', 'localtime')";
        Assert.Equal(3, new CelSqlite().Scalar(sql));
    }
}
