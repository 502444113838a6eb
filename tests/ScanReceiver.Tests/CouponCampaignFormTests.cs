/*
 * Drives 营销发券 (CouponCampaignForm) through its own buttons on a CouponService backed by a
 * coupons.json in a temporary folder: a text layer edited and another deleted reach the saved
 * campaign, deleting the last campaign of the list leaves the form working, and the visual editor
 * turns down an upload that is no image. Modal dialogs (file dialogs too, through ChooseFile) are
 * answered from a timer that runs inside their message loop; controls are found with
 * SecondaryDisplayTests.Find.
 */
using System;
using System.Collections.Generic;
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
                .Invoke((ListBox)SecondaryDisplayTests.Find(form, "活动列表"), new object[] { new KeyEventArgs(Keys.Enter) });
            var layers = (ListBox)SecondaryDisplayTests.Find(form, "文字图层");

            layers.SelectedIndex = 0;
            AnswerNextDialog(form, dialog =>
            {
                SecondaryDisplayTests.Find(dialog, "文字内容").Text = "满200减30";
                Press(dialog, "确定");
            });
            Press(form, "编辑文字图层");
            layers.SelectedIndex = 1;
            Press(form, "删除文字图层");
            Assert.Equal(new[] { "满200减30" }, layers.Items.Cast<CouponTextLayer>().Select(layer => layer.Text));

            Press(form, "保存");
            var saved = Assert.Single(new CouponService(StorePath, _directory).GetCampaigns());
            Assert.Equal(new[] { "满200减30" }, saved.TextLayers.Select(layer => layer.Text));
        }

        [Fact]
        public void VisualEditorUploadOfAFileThatIsNoImageAddsNoLayerAndKeepsNoCopy()
        {
            var notImage = Path.Combine(_directory, "notes.png");
            File.WriteAllText(notImage, "not an image");
            var assets = Path.Combine(_directory, "assets");
            using var editor = new CouponVisualEditorForm(assets, string.Empty, "#FFFFFFFF", string.Empty, new CouponTextLayer[0], 0, 0);
            editor.Show();

            AnswerNextDialog(editor, dialog =>
            {
                ChooseFile(dialog, notImage);
                AnswerNextDialog(dialog, message => message.DialogResult = DialogResult.OK);
            });
            Press(editor, "上传图片");

            Assert.Empty(((ListBox)SecondaryDisplayTests.Find(editor, "图层")).Items);
            Assert.Empty(Directory.GetFiles(assets));
        }

        [Fact]
        public void DeletingTheLastCampaignKeepsTheFormAndSavesTheRest()
        {
            var service = new CouponService(StorePath, _directory);
            service.SaveCampaigns(new[] { new CouponCampaign { Name = "满减活动" } });
            using var form = new CouponCampaignForm(service, _directory);
            form.Show();
            var campaigns = (ListBox)SecondaryDisplayTests.Find(form, "活动列表");

            // 新增 appends the new campaign and loads it; 删除 then removes the list's last item.
            Press(form, "新增活动");
            Assert.Equal(2, campaigns.Items.Count);
            AnswerNextDialog(form, dialog => dialog.DialogResult = DialogResult.Yes);
            Press(form, "删除活动");
            Assert.Equal(new[] { "满减活动" }, campaigns.Items.Cast<CouponCampaign>().Select(campaign => campaign.Name));
            Assert.Equal(0, campaigns.SelectedIndex);

            Press(form, "保存");
            Assert.Equal(new[] { "满减活动" }, new CouponService(StorePath, _directory).GetCampaigns().Select(campaign => campaign.Name));
        }

        public void Dispose()
        {
            Directory.Delete(_directory, true);
        }

        private static void Press(Control root, string accessibleName)
        {
            ((Button)SecondaryDisplayTests.Find(root, accessibleName)).PerformClick();
        }

        /// <summary>Answers the next modal dialog opened over owner once its loop is running.</summary>
        internal static void AnswerNextDialog(Form owner, Action<Form> answer)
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

        /// <summary>Types the path into an open file dialog's file name box and presses Open.</summary>
        internal static void ChooseFile(Form dialog, string path)
        {
            var controls = Descendants(dialog).ToList();
            controls.OfType<ComboBox>().First(box => box.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
            controls.OfType<Button>().First(button => button.Text.Replace("&", string.Empty) == "Open").PerformClick();
        }

        private static IEnumerable<Control> Descendants(Control root)
        {
            return root.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(Descendants(child)));
        }
    }
}
