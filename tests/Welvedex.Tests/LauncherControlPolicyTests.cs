/*
 * Checks how LauncherControlPolicy combines its global switches, per-chapter restrictions and the
 * static App.IsUnlockedMode when answering download, update, repair and message queries.
 */
using Welvedex.Core.Models;

namespace Welvedex.Tests;

public class LauncherControlPolicyTests
{
    [Fact]
    public void GlobalSwitchesWinOverAChapterEntry()
    {
        // Both global switches are off while chapter 1's entry allows everything. The expected
        // denials show that the global value decides.
        var policy = new LauncherControlPolicy
        {
            AllowChapterDownloads = false,
            AllowChapterUpdates = false,
            ChapterRestrictions = [new ChapterRestriction { ChapterId = 1, AllowDownload = true, AllowUpdate = true }]
        };

        Assert.False(policy.IsChapterDownloadAllowed(1));
        Assert.False(policy.IsChapterUpdateAllowed(1));
    }

    [Fact]
    public void RepairFollowsTheDownloadSwitchAndTheChapterEntry()
    {
        // Downloads off denies repair even though updates are allowed.
        var downloadsOff = new LauncherControlPolicy { AllowChapterDownloads = false, AllowChapterUpdates = true };
        var repairOff = new LauncherControlPolicy
        {
            ChapterRestrictions = [new ChapterRestriction { ChapterId = 2, AllowRepair = false }]
        };

        Assert.False(downloadsOff.IsChapterRepairAllowed(1));
        Assert.False(repairOff.IsChapterRepairAllowed(2));
        // Chapter 1 has no entry, so repair is allowed. Chapter 2's entry turns off only repair,
        // and its downloads stay allowed.
        Assert.True(repairOff.IsChapterRepairAllowed(1));
        Assert.True(repairOff.IsChapterDownloadAllowed(2));
    }

    [Fact]
    public void UnlockedModeAllowsEverything()
    {
        var policy = new LauncherControlPolicy
        {
            AllowChapterDownloads = false,
            AllowChapterUpdates = false,
            ChapterRestrictions = [new ChapterRestriction { ChapterId = 1, AllowDownload = false, AllowUpdate = false, AllowRepair = false }]
        };

        // IsUnlockedMode is static and read by other tests. It is reset in finally so a failing
        // assertion cannot leave it on.
        App.IsUnlockedMode = true;
        try
        {
            Assert.True(policy.IsChapterDownloadAllowed(1));
            Assert.True(policy.IsChapterUpdateAllowed(1));
            Assert.True(policy.IsChapterRepairAllowed(1));
        }
        finally
        {
            App.IsUnlockedMode = false;
        }
    }

    [Fact]
    public void AChapterMessageWinsOverTheGlobalOne()
    {
        var policy = new LauncherControlPolicy
        {
            Message = "global",
            ChapterRestrictions = [new ChapterRestriction { ChapterId = 3, Message = "chapitre 3" }]
        };

        Assert.Equal("chapitre 3", policy.GetChapterMessage(3));
        // Chapter 4 has no entry, so the global message is returned.
        Assert.Equal("global", policy.GetChapterMessage(4));
    }
}
