/*
 * Tests WindowMonitorForm's rule list against the real WindowMonitorService, backed by a
 * window-targets.json in a temporary folder: a saved rule is listed (and still listed after a
 * reload from the file), and a removed one is gone.
 */
using System;
using System.IO;
using ScanReceiver.Models;
using ScanReceiver.Services;
using Xunit;

namespace ScanReceiver.Tests
{
    public class WindowMonitorFormTests
    {
        [Fact]
        public void SavedRuleIsListedAndRemovedRuleIsGone()
        {
            var directory = Path.Combine(Path.GetTempPath(), "window-monitor-form-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            var path = Path.Combine(directory, "window-targets.json");
            try
            {
                var service = new WindowMonitorService(new WindowTargetStore(path));
                service.SaveRule(new WindowMonitorRule
                {
                    Id = "rule-1",
                    Title = "收款提示\r\n已到账",
                    ClassName = "NoSuchWindowClass",
                    ProcessName = "no-such-process"
                });

                // No open window belongs to that process, so the rule is listed as not matching.
                var item = Assert.Single(WindowMonitorForm.BuildListItems(new WindowMonitorService(new WindowTargetStore(path))));
                Assert.Equal("rule-1", item.Id);
                Assert.False(item.Matched);
                Assert.Equal("未匹配 - 收款提示 已到账 - no-such-process", item.DisplayText);

                service.RemoveRule(item.Id);
                Assert.Empty(WindowMonitorForm.BuildListItems(service));
                Assert.Empty(WindowMonitorForm.BuildListItems(new WindowMonitorService(new WindowTargetStore(path))));
            }
            finally
            {
                Directory.Delete(directory, true);
            }
        }
    }
}
