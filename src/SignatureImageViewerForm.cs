/*
 * Shows one saved member signature image, opened from a "signature-saved" record in the main
 * window's recent list. A fixed-size dialog with the picture scaled to fit, the file path below it
 * and a close button. The image is loaded as a copy, so the file stays free while the dialog is
 * open; an image that cannot be read leaves the picture empty and says so in place of the path.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using ScanReceiver.Services;

namespace ScanReceiver
{
    public sealed class SignatureImageViewerForm : Form
    {
        private PictureBox signaturePictureBox;
        private Label pathLabel;
        private Button closeButton;

        public SignatureImageViewerForm(string imagePath)
        {
            InitializeComponent();
            pathLabel.Text = imagePath;
            try
            {
                signaturePictureBox.Image = SignatureImageService.LoadImage(imagePath);
            }
            catch (Exception exception)
            {
                pathLabel.Text = $"无法打开签名图片：{exception.Message}";
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The picture box does not own its image, so the loaded copy is released here.
                signaturePictureBox.Image?.Dispose();
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            signaturePictureBox = new PictureBox();
            pathLabel = new Label();
            closeButton = new Button();
            ((ISupportInitialize)signaturePictureBox).BeginInit();
            SuspendLayout();

            signaturePictureBox.BackColor = Color.White;
            signaturePictureBox.BorderStyle = BorderStyle.FixedSingle;
            signaturePictureBox.Location = new Point(12, 12);
            signaturePictureBox.Name = "signaturePictureBox";
            signaturePictureBox.Size = new Size(576, 340);
            signaturePictureBox.SizeMode = PictureBoxSizeMode.Zoom;
            signaturePictureBox.TabStop = false;
            signaturePictureBox.AccessibleName = "签名图片";

            pathLabel.AutoEllipsis = true;
            pathLabel.Location = new Point(12, 364);
            pathLabel.Name = "pathLabel";
            pathLabel.Size = new Size(440, 32);
            pathLabel.TextAlign = ContentAlignment.MiddleLeft;
            pathLabel.AccessibleName = "图片路径";

            closeButton.DialogResult = DialogResult.Cancel;
            closeButton.Location = new Point(468, 364);
            closeButton.Name = "closeButton";
            closeButton.Size = new Size(120, 32);
            closeButton.TabIndex = 0;
            closeButton.Text = "关闭(&C)";
            closeButton.UseVisualStyleBackColor = true;
            closeButton.AccessibleName = "关闭";

            AcceptButton = closeButton;
            CancelButton = closeButton;
            AutoScaleDimensions = new SizeF(6F, 12F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(600, 408);
            Controls.Add(closeButton);
            Controls.Add(pathLabel);
            Controls.Add(signaturePictureBox);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "SignatureImageViewerForm";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "签名图片";
            ((ISupportInitialize)signaturePictureBox).EndInit();
            ResumeLayout(false);
        }
    }
}
