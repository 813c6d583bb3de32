/*
 * Checks that at game start one resident is hired into each control-room company that has no
 * filled post, and that the hire log and the scan log agree. Each company stands in its own
 * building with two ControlRoom rooms, numbered id and id + 50, so the hire summary counts
 * companies and not rooms. Job reads the employer name straight from the citizen directory, so a
 * hire must change game state and not only the log.
 */
using Xunit;

namespace Tests;

/// <summary>Hiring for control rooms whose company has every post vacant.</summary>
public class HiringTests
{
    /// <summary>
    /// In the $$ raw string single braces stay JSON and {{id}} is filled in; Company 2 gets rooms 2
    /// and 52.
    /// </summary>
    private static string Company(int id, string posts) => $$"""
        {"buildingID": {{id}}, "addresses": [{"id": {{id}}, "company": {"companyID": {{id}}, "name": "Company {{id}}", "posts": {{posts}}},
          "rooms": [{"roomID": {{id}}, "preset": "ControlRoom"}, {"roomID": {{id + 50}}, "preset": "ControlRoom"}]}]}
        """;

    /// <summary>
    /// Single throws when the human ID is missing or repeated; the result is null for anyone
    /// without a job or employer.
    /// </summary>
    private static string? Job(int humanID) => CityData.Instance.citizenDirectory.Single(c => c.humanID == humanID).job?.employer?.name;

    [Fact]
    public void OneResidentIsHiredIntoEachVacantControlRoomCompany()
    {
        var city = Game.City($$$"""
            "buildings": [{{{Company(2, "[\"Clerk\", \"SecurityGuardDesk\"]")}}}, {{{Company(1, "[\"Clerk\"]")}}}],
            "citizens": [{"humanID": 9, "name": "Ann Lee"}, {"humanID": 4, "name": "Bo Park"}]
            """);

        var log = Game.Run(city);

        // Human 4 goes to Company 1 and human 9 to Company 2 although both are listed the other
        // way round in the JSON, so companies and candidates are paired in ID order.
        Assert.Contains("[hire] company=Company 1 id=1 post=Clerk human=4 Bo Park job=Clerk employee=4", log);
        // Company 2 lists Clerk first yet fills SecurityGuardDesk, so that post is taken ahead of
        // the list order.
        Assert.Contains("[hire] company=Company 2 id=2 post=SecurityGuardDesk human=9 Ann Lee job=SecurityGuardDesk employee=9", log);
        Assert.Contains("[hire] hired 2 of 2 companies", log);
        Assert.Contains("[scan] room=1 company=Company 1 id=1 posts=1 filled=1", log);
        // Only one of Company 2's two posts is filled: a single hire per company.
        Assert.Contains("[scan] room=2 company=Company 2 id=2 posts=2 filled=1", log);
        Assert.Equal("Company 2", Job(9));
    }

    [Fact]
    public void StaffedCompaniesAndExcludedHumansAreSkipped()
    {
        var city = Game.City($$$"""
            "buildings": [{{{Company(1, "[\"Guard\", \"Guard\"]")}}}, {{{Company(2, "[\"Janitor\", \"Clerk\"]")}}},
                          {{{Company(3, "[\"Clerk\"]")}}}, {{{Company(4, "[]")}}}],
            "citizens": [{"humanID": 1, "job": {"company": 1, "post": "Guard"}}, {"humanID": 2}, {"humanID": 3}, {"humanID": 4},
                         {"humanID": 5, "isDead": true}, {"humanID": 6, "removedFromWorld": true},
                         {"humanID": 8, "job": {"post": "Unemployed"}}, {"humanID": 7, "job": {"post": "Retired"}}],
            "currentMurderer": 2, "currentVictim": 3, "previousMurderers": [4]
            """);

        var log = Game.Run(city);

        // Only human 8 is left in the pool: 2, 3 and 4 are the murderer, the victim and a previous
        // murderer, 5 is dead, 6 removed from the world, 7 retired and 1 employed, while an
        // Unemployed post counts as no job; eight control rooms are two for each of four
        // companies.
        Assert.Contains("[hire] murderer=2 victim=3 previousMurderers=1 pool=1|controlRooms=8|addressNull=0|companyNull=0", log);
        // Human 1 fills one of Company 1's two Guard posts, so the company is skipped even though
        // a post is vacant.
        Assert.Contains("[hire] skip company=Company 1 id=1 filled=1", log);
        Assert.Contains("[hire] company=Company 2 id=2 post=Janitor human=8 ", log);
        // Company 3 comes after the only candidate has gone to Company 2.
        Assert.Contains("[hire] skip company=Company 3 id=3 reason=no-candidate", log);
        // Company 4 has an empty post list.
        Assert.Contains("[hire] skip company=Company 4 id=4 reason=no-vacant-post", log);
        Assert.Contains("[hire] hired 1 of 4 companies", log);
        Assert.All(new[] { 2, 3, 4, 5, 6, 7 }, id => Assert.Null(Job(id)));
    }
}
