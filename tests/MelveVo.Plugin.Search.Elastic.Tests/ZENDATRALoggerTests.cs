/*
 * Runs the debug logger end to end. Entries are written into a log folder created on demand and
 * read back as UTF-8, with a bracketed millisecond timestamp line before each message. Clearing
 * the log leaves nothing to read.
 */
using System.Text;
using MelveVo.Plugin.Search.Elastic.Logger;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Search.Elastic.Tests;

[Collection("Debug log")]
public class ZENDATRALoggerTests
{
    [Fact]
    public async Task WritesIntoANewLogsFolderReadsBackAndClears()
    {
        // The ??= keeps a provider that another test already set up; otherwise file paths resolve
        // under a new temp folder.
        EngineContext.Current.ServiceProvider ??= new ServiceCollection()
            .AddSingleton<INopFileProvider>(new NopFileProvider(Path.Combine(Path.GetTempPath(), "zl-" + Guid.NewGuid().ToString("N"))))
            .BuildServiceProvider();
        var logger = new ZENDATRALogger(true);
        var folder = Path.GetDirectoryName(logger.GetLogFilePath());
        // Deleting the folder makes the first write create it.
        if (Directory.Exists(folder))
            Directory.Delete(folder, true);

        await logger.LogMessageAsync("first entry");
        await logger.LogMessageAsync("second entry");
        // The default logger writes nothing, so the text read back holds only two entries.
        await new ZENDATRALogger().LogMessageAsync("not written: debug info is off");

        var text = Encoding.UTF8.GetString(await logger.ReadAllBytesAsync());
        Assert.Matches(@"^\[\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3}\]\r?\nfirst entry\r?\n\[.*\]\r?\nsecond entry\r?\n$", text);

        logger.ClearLogFile();
        Assert.Null(await logger.ReadAllBytesAsync());
    }
}
