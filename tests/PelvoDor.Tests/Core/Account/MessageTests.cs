/*
 * Checks that MessageCenter polls server messages with the ETag it got, announces each new message
 * once even across new centers on the same settings, and leaves usage headers out when statistics
 * are off. Center builds a fresh center on the shared stores and records every announced id.
 */
using PelvoDor.Core;

namespace PelvoDor.Tests.Core.Account;

public sealed class MessageTests : AccountFixture
{
    readonly List<long> announced = [];

    MessageCenter Center()
    {
        var center = new MessageCenter(Http,
            new UsageStatistics(Settings, Version, Machine, new AppLanguageSettings(Settings, Machine)),
            Settings, LanvovexFake.Address);
        // Every center adds to the one list, so a repeat from any instance would show up.
        center.Announced += list => announced.AddRange(list.Select(message => message.Id));
        return center;
    }

    [Fact]
    public async Task MessagesArePolledWithTheirETagAndEachNewOneIsAnnouncedOnce()
    {
        Fake.Messages.Add((1, DateTimeOffset.UtcNow.AddDays(-1)));
        var center = Center();

        await center.PollAsync();
        await center.PollAsync();
        // The second poll sends the first poll's ETag and gets 304, so nothing is announced.
        Assert.Equal([200, 304], Fake.Requests.Select(seen => seen.Status));
        Fake.Messages.Add((2, DateTimeOffset.UtcNow));
        await center.PollAsync();
        // A new center sends the ETag already stored, gets 304 and announces nothing again.
        await Center().PollAsync();

        Assert.Equal([1, 2], announced);
        // A new center lists both messages without polling, from what earlier centers kept.
        Assert.Equal([1, 2], Center().Messages.Select(message => message.Id));
        Assert.Equal(304, Fake.Requests.Last().Status);
    }

    [Fact]
    public async Task UsageHeadersAreLeftOutWhenStatisticsAreOff()
    {
        await Center().PollAsync();
        // Sharing is turned off between the two polls, each made by a fresh center.
        Settings.Set(UsageStatistics.SharingKey, false);
        await Center().PollAsync();

        var (shared, withheld) = (Fake.Requests[0].Headers, Fake.Requests[1].Headers);
        string[] usage = ["X-Device-ID", "X-App-Launch", "X-App-Model", "X-App-Chip", "X-App-OS", "X-AI-Service"];
        Assert.All(usage, header => Assert.True(shared.ContainsKey(header), header));
        Assert.All(usage, header => Assert.False(withheld.ContainsKey(header), header));
        // The build header is sent even when sharing is off.
        Assert.Equal("412", withheld["X-App-Build"]);
    }
}
