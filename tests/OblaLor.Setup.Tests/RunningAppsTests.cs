/*
 * Checks the wording RunningApps builds. Sentence joins names with commas and a final "and".
 * BlockedMessage turns running app ids into display names and picks is/are and it/them by count.
 * It adds the saving note only for Word and falls back to a plain retry message for unknown ids.
 */
namespace OblaLor.Setup.Tests;

public class RunningAppsTests
{
    [Fact]
    public void SentencesNameTheAppsAndWhatQuittingDoes()
    {
        Assert.Equal("Word", RunningApps.Sentence(["Word"]));
        Assert.Equal("Word, Outlook and OblaLor", RunningApps.Sentence(["Word", "Outlook", "OblaLor"]));

        Assert.Equal("OblaLor couldn't be removed while Word is open. Quit and retry closes it and carries on from there. Open documents are offered for saving first.",
            RunningApps.BlockedMessage("OblaLor", ["oblalor-word"]));
        Assert.Equal("OblaLor couldn't be removed while OblaLor and OblaLor Doc Launcher are open. Quit and retry closes them and carries on from there.",
            RunningApps.BlockedMessage("OblaLor", ["oblalor-doc-launcher", "oblalor-desktop"]));
        Assert.Equal("OblaLor couldn't be removed. Try again to carry on from there, or see the details below.",
            RunningApps.BlockedMessage("OblaLor", ["something-else"]));
    }
}
