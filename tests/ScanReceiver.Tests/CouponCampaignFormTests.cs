/*
 * Drives 营销发券 (CouponCampaignForm) through its own buttons on a CouponService backed by a
 * coupons.json in a temporary folder: a text layer edited and another deleted reach the saved
 * campaign, and deleting the last campaign of the list leaves the form working. Modal dialogs are
 * answered from a timer that runs inside their message loop.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using ScanReceiver.Models;
using ScanReceiver.Services;
using Xunit;

namespace ScanReceiver.Tests
{
    public sealed class CouponCampaignFormTests : IDisposable
    {
        private readonly string _directory = Path.Combine(Path.GetTempPath(), "coupon-form-" + Guid.NewGuid().ToString("N"));

        public CouponCampaignFormTests()
        {
            Directory.CreateDirectory(_directory);
        }

        private string StorePath => Path.Combine(_directory, "coupons.json");

        [Fact]
        public void EditedAndDeletedTextLayersReachTheSavedCampaign()
        {
            var service = new CouponService(StorePath, _directory);
            service.SaveCampaigns(new[]
            {
                new CouponCampaign
                {
                    Name = "满减活动",
                    TextLayers = new[] { new CouponTextLayer { Text = "满100减10" }, new CouponTextLayer { Text = "扫码领取" } }
                }
            });
            using var form = new CouponCampaignForm(service, _directory);
            form.Show();
            // Enter on the highlighted campaign loads it into the editor, as a user would.
            typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(Find<ListBox>(form, "活动列表"), new object[] { new KeyEventArgs(Keys.Enter) });
            var layers = Find<ListBox>(form, "文字图层");

            layers.SelectedIndex = 0;
            AnswerNextDialog(form, dialog =>
            {
                Find<TextBox>(dialog, "文字内容").Text = "满200减30";
                Find<Button>(dialog, "确定").PerformClick();
            });
            Find<Button>(form, "编辑文字图层").PerformClick();
            layers.SelectedIndex = 1;
            Find<Button>(form, "删除文字图层").PerformClick();
            Assert.Equal(new[] { "满200减30" }, layers.Items.Cast<CouponTextLayer>().Select(layer => layer.Text));

            Find<Button>(form, "保存").PerformClick();
            var saved = Assert.Single(new CouponService(StorePath, _directory).GetCampaigns());
            Assert.Equal(new[] { "满200减30" }, saved.TextLayers.Select(layer => layer.Text));
        }

        [Fact]
        public void DeletingTheLastCampaignKeepsTheFormAndSavesTheRest()
        {
            var service = new CouponService(StorePath, _directory);
            service.SaveCampaigns(new[] { new CouponCampaign { Name = "满减活动" } });
            using var form = new CouponCampaignForm(service, _directory);
            form.Show();
            var campaigns = Find<ListBox>(form, "活动列表");

            // 新增 appends the new campaign and loads it; 删除 then removes the list's last item.
            Find<Button>(form, "新增活动").PerformClick();
            Assert.Equal(2, campaigns.Items.Count);
            AnswerNextDialog(form, dialog => dialog.DialogResult = DialogResult.Yes);
            Find<Button>(form, "删除活动").PerformClick();
            Assert.Equal(new[] { "满减活动" }, campaigns.Items.Cast<CouponCampaign>().Select(campaign => campaign.Name));
            Assert.Equal(0, campaigns.SelectedIndex);

            Find<Button>(form, "保存").PerformClick();
            Assert.Equal(new[] { "满减活动" }, new CouponService(StorePath, _directory).GetCampaigns().Select(campaign => campaign.Name));
        }

        public void Dispose()
        {
            Directory.Delete(_directory, true);
        }

        private static T Find<T>(Control root, string accessibleName) where T : Control
        {
            return root.Controls.Cast<Control>()
                .Select(child => child is T match && match.AccessibleName == accessibleName ? match : Find<T>(child, accessibleName))
                .FirstOrDefault(found => found != null);
        }

        /// <summary>Answers the next modal dialog opened over owner once its loop is running.</summary>
        private static void AnswerNextDialog(Form owner, Action<Form> answer)
        {
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (_, _) =>
            {
                var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form != owner && form.Modal && form.Visible);
                if (dialog != null)
                {
                    timer.Dispose();
                    answer(dialog);
                }
            };
            timer.Start();
        }
    }
}
