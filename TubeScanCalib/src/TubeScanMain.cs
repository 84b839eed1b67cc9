/*
 * Runs the camera calibration screen. Load turns the stored millimetre settings into even line
 * counts, allocates four striped native buffers and one white-balance buffer, and then starts a
 * background capture worker, giving it the form's window handle. For each frame the worker posts
 * WM_NEW_FRAME. WndProc passes the buffer index to threadStripedImageReady, which builds a bitmap
 * for the current CalibMode, swaps it into the picture box, disposes the previous bitmap, and
 * serves one-shot shoot and save requests. The control handlers edit the shared Globals and push
 * settings to the camera through mEyeThreadClass, often by stopping live video, reconfiguring and
 * restarting capture. Most of these handlers call mEyeThreadClass without a null check, so they
 * rely on Load having started the worker.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Text;
using System.Windows.Forms;
using TubeBase;
using Native;
using TubeScanCalib.Properties;
using Utilities;



namespace TubeScanCalib
{
	/// <summary>
	/// ControlBox is turned off in InitializeComponent, so the title bar has no close button;
	/// butExitProgram stops the capture worker and then closes the form.
	/// </summary>
	public class TubeScanMain : System.Windows.Forms.Form
	{
    
    /// <summary>
    /// Same RGB as the BackColor that InitializeComponent gives the form.
    /// </summary>
    public System.Drawing.Color frmBackColor = Color.FromArgb(172, 177, 181);
    public System.Drawing.Color lanePenColor = Color.Red;

    Properties.Settings mSettings = new Properties.Settings(); 

		#region Vars

    /// <summary>
    /// InitializeComponent here never assigns this container, so it stays null and Dispose skips
    /// it.
    /// </summary>
    private System.ComponentModel.IContainer components;
    internal System.Windows.Forms.Label lblCopyright;
    /// <summary>
    /// Sits inside panel1; its width and height are set again on every frame from the zoom factor
    /// and the buffer size, within a MaximumSize of 12000 by 4500.
    /// </summary>
    public tsPictureBox UserControlWindow;
    private System.Windows.Forms.TextBox tbxCameraResolution;
    private System.Windows.Forms.Label lblCameraResolution;
    private System.Windows.Forms.TextBox tbxStripeHeight_mm;
    private System.Windows.Forms.Label lblStripeHeight;
    private System.Windows.Forms.TextBox tbxStripeHeight_Lines;
    private System.Windows.Forms.ComboBox cbxFlashDuration;
    private System.Windows.Forms.Label lblFlashDuration;
    private System.Windows.Forms.Button butStartCameraCalibration;
    private System.Windows.Forms.Button butStartWhiteBalance;
    private System.Windows.Forms.Button butSaveImage;
    private System.Windows.Forms.Button butExitProgram;
    private System.Windows.Forms.Button butStop;
    private System.Windows.Forms.Panel panel1;
    /// <summary>
    /// Read-only; shows the PosIndex of the buffer drawn last.
    /// </summary>
    private System.Windows.Forms.TextBox tbxImageNo;
    /// <summary>
    /// Minimum 1; the scroll handler copies its value into ZoomFactor.
    /// </summary>
    private System.Windows.Forms.TrackBar tbrZoomFactor;
    private System.Windows.Forms.TextBox tbxViewHeight_mm;
    private System.Windows.Forms.Label lblViewHeight;
    private System.Windows.Forms.TextBox tbxViewHeight_Lines;
    private System.Windows.Forms.Label lblZoom;
    /// <summary>
    /// Range 0 to 100, starting at 1; each scroll sends the value to the camera.
    /// </summary>
    private System.Windows.Forms.TrackBar tbrHardwareGain;
    private System.Windows.Forms.Label lblHardwareGain;
    private System.Windows.Forms.Label lblActualZoom;
    private System.Windows.Forms.Label lblActualBrightness;
    private System.Windows.Forms.CheckBox cbxEnableGamma;
    /// <summary>
    /// Range 1 to 1000, starting at 100; it is only shown while cbxEnableGamma is checked.
    /// </summary>
    private System.Windows.Forms.TrackBar tbrGamma;
    private System.Windows.Forms.Label lblActualGamma;
    private System.Windows.Forms.Label lblEdgeEnhancement;
    private System.Windows.Forms.ComboBox cbxEdgeEnhancement;
    /// <summary>
    /// Checking it applies white balance only while a capture mode is active; manual channel edits
    /// uncheck it again.
    /// </summary>
    private System.Windows.Forms.CheckBox cbxWhiteBalance;
    /// <summary>
    /// The three channel boxes are read-only with a hand cursor; a click opens the numeric keyboard
    /// instead of allowing typing.
    /// </summary>
    private System.Windows.Forms.TextBox tbxBlueCorr;
    private System.Windows.Forms.TextBox tbxGreenCorr;
    private System.Windows.Forms.TextBox tbxRedCorr;
    private System.Windows.Forms.CheckBox cbxHardwareTrigger;
    private System.Windows.Forms.Button butToggleOutputs;
    private System.Windows.Forms.TextBox tbxUSaturation;
    private System.Windows.Forms.TextBox tbxVSaturation;
    private System.Windows.Forms.Label lblUSaturation;
    private System.Windows.Forms.Label lblVSaturation;
    private System.Windows.Forms.CheckBox cbxLeftRightMirror;
    private System.Windows.Forms.CheckBox cbxUpDownMirror;
    private System.Windows.Forms.Button butShoot;

    /// <summary>
    /// The base form is disposed after the optional container, whatever the value of disposing.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (disposing && components != null)
        components.Dispose();
      base.Dispose(disposing);
    }

    /// <summary>
    /// Designer layout: ApplyResources takes text, positions and list items from the form's
    /// resources, and each interactive control's event is wired to a handler below. Layout is
    /// suspended while the controls are built, and the trackbars and picture box sit between
    /// BeginInit and EndInit so their properties are applied together.
    /// </summary>
    private void InitializeComponent()
    {
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(TubeScanMain));
      lblCopyright = new Label();
      tbxCameraResolution = new TextBox();
      lblCameraResolution = new Label();
      tbxStripeHeight_mm = new TextBox();
      lblStripeHeight = new Label();
      tbxStripeHeight_Lines = new TextBox();
      cbxFlashDuration = new ComboBox();
      lblFlashDuration = new Label();
      butStartCameraCalibration = new Button();
      butStartWhiteBalance = new Button();
      butSaveImage = new Button();
      butExitProgram = new Button();
      butStop = new Button();
      panel1 = new System.Windows.Forms.Panel();
      tbxImageNo = new System.Windows.Forms.TextBox();
      tbrZoomFactor = new System.Windows.Forms.TrackBar();
      lblTitle = new System.Windows.Forms.Label();
      tbxViewHeight_mm = new System.Windows.Forms.TextBox();
      lblViewHeight = new System.Windows.Forms.Label();
      tbxViewHeight_Lines = new System.Windows.Forms.TextBox();
      lblZoom = new System.Windows.Forms.Label();
      tbrHardwareGain = new System.Windows.Forms.TrackBar();
      lblHardwareGain = new System.Windows.Forms.Label();
      lblActualZoom = new System.Windows.Forms.Label();
      lblActualBrightness = new System.Windows.Forms.Label();
      cbxEnableGamma = new System.Windows.Forms.CheckBox();
      tbrGamma = new System.Windows.Forms.TrackBar();
      lblActualGamma = new System.Windows.Forms.Label();
      lblEdgeEnhancement = new System.Windows.Forms.Label();
      cbxEdgeEnhancement = new System.Windows.Forms.ComboBox();
      cbxWhiteBalance = new System.Windows.Forms.CheckBox();
      tbxBlueCorr = new System.Windows.Forms.TextBox();
      tbxGreenCorr = new System.Windows.Forms.TextBox();
      tbxRedCorr = new System.Windows.Forms.TextBox();
      cbxHardwareTrigger = new System.Windows.Forms.CheckBox();
      butToggleOutputs = new System.Windows.Forms.Button();
      tbxUSaturation = new System.Windows.Forms.TextBox();
      tbxVSaturation = new System.Windows.Forms.TextBox();
      lblUSaturation = new System.Windows.Forms.Label();
      lblVSaturation = new System.Windows.Forms.Label();
      cbxLeftRightMirror = new CheckBox();
      cbxUpDownMirror = new CheckBox();
      UserControlWindow = new tsPictureBox();
      butShoot = new System.Windows.Forms.Button();
      panel1.SuspendLayout();
      ((System.ComponentModel.ISupportInitialize)(tbrZoomFactor)).BeginInit();
      ((System.ComponentModel.ISupportInitialize)(tbrHardwareGain)).BeginInit();
      ((System.ComponentModel.ISupportInitialize)(tbrGamma)).BeginInit();
      ((System.ComponentModel.ISupportInitialize)(UserControlWindow)).BeginInit();
      SuspendLayout();
      // 
      // lblCopyright
      // 
      resources.ApplyResources(lblCopyright, "lblCopyright");
      lblCopyright.Name = "lblCopyright";
      // 
      // tbxCameraResolution
      // 
      resources.ApplyResources(tbxCameraResolution, "tbxCameraResolution");
      tbxCameraResolution.Name = "tbxCameraResolution";
      tbxCameraResolution.Click += new EventHandler(tbxCameraResolution_Click);
      // 
      // lblCameraResolution
      // 
      resources.ApplyResources(lblCameraResolution, "lblCameraResolution");
      lblCameraResolution.Name = "lblCameraResolution";
      // 
      // tbxStripeHeight_mm
      // 
      resources.ApplyResources(tbxStripeHeight_mm, "tbxStripeHeight_mm");
      tbxStripeHeight_mm.Name = "tbxStripeHeight_mm";
      tbxStripeHeight_mm.Click += new EventHandler(tbxStripeHeight_mm_Click);
      // 
      // lblStripeHeight
      // 
      resources.ApplyResources(lblStripeHeight, "lblStripeHeight");
      lblStripeHeight.Name = "lblStripeHeight";
      // 
      // tbxStripeHeight_Lines
      // 
      resources.ApplyResources(tbxStripeHeight_Lines, "tbxStripeHeight_Lines");
      tbxStripeHeight_Lines.Name = "tbxStripeHeight_Lines";
      tbxStripeHeight_Lines.ReadOnly = true;
      // 
      // cbxFlashDuration
      // 
      cbxFlashDuration.DropDownStyle = ComboBoxStyle.DropDownList;
      resources.ApplyResources(cbxFlashDuration, "cbxFlashDuration");
      cbxFlashDuration.FormattingEnabled = true;
      cbxFlashDuration.Items.AddRange(new object[] { resources.GetString("cbxFlashDuration.Items"), resources.GetString("cbxFlashDuration.Items1"), resources.GetString("cbxFlashDuration.Items2"), resources.GetString("cbxFlashDuration.Items3") });
      cbxFlashDuration.Name = "cbxFlashDuration";
      cbxFlashDuration.SelectedIndexChanged += new EventHandler(cbxFlashDuration_SelectedIndexChanged);
      // 
      // lblFlashDuration
      // 
      resources.ApplyResources(lblFlashDuration, "lblFlashDuration");
      lblFlashDuration.Name = "lblFlashDuration";
      // 
      // butStartCameraCalibration
      // 
      resources.ApplyResources(butStartCameraCalibration, "butStartCameraCalibration");
      butStartCameraCalibration.ForeColor = Color.DimGray;
      butStartCameraCalibration.Name = "butStartCameraCalibration";
      butStartCameraCalibration.UseVisualStyleBackColor = true;
      butStartCameraCalibration.Click += new EventHandler(butStartCameraCalibration_Click);
      // 
      // butStartWhiteBalance
      // 
      resources.ApplyResources(butStartWhiteBalance, "butStartWhiteBalance");
      butStartWhiteBalance.ForeColor = Color.DimGray;
      butStartWhiteBalance.Name = "butStartWhiteBalance";
      butStartWhiteBalance.UseVisualStyleBackColor = true;
      butStartWhiteBalance.Click += new EventHandler(butStartWhiteBalance_Click);
      // 
      // butSaveImage
      // 
      resources.ApplyResources(butSaveImage, "butSaveImage");
      butSaveImage.ForeColor = Color.DimGray;
      butSaveImage.Name = "butSaveImage";
      butSaveImage.UseVisualStyleBackColor = true;
      butSaveImage.Click += new EventHandler(butSaveImage_Click);
      // 
      // butExitProgram
      // 
      butExitProgram.FlatAppearance.BorderSize = 0;
      resources.ApplyResources(butExitProgram, "butExitProgram");
      butExitProgram.ForeColor = Color.Firebrick;
      butExitProgram.Name = "butExitProgram";
      butExitProgram.UseVisualStyleBackColor = true;
      butExitProgram.Click += new EventHandler(butExitProgram_Click);
      // 
      // butStop
      // 
      resources.ApplyResources(butStop, "butStop");
      butStop.ForeColor = Color.DimGray;
      butStop.Name = "butStop";
      butStop.UseVisualStyleBackColor = true;
      butStop.Click += new EventHandler(butStop_Click);
      // 
      // panel1
      // 
      resources.ApplyResources(panel1, "panel1");
      panel1.Controls.Add(UserControlWindow);
      panel1.Name = "panel1";
      // 
      // tbxImageNo
      // 
      resources.ApplyResources(tbxImageNo, "tbxImageNo");
      tbxImageNo.Name = "tbxImageNo";
      tbxImageNo.ReadOnly = true;
      // 
      // tbrZoomFactor
      // 
      resources.ApplyResources(tbrZoomFactor, "tbrZoomFactor");
      tbrZoomFactor.Minimum = 1;
      tbrZoomFactor.Name = "tbrZoomFactor";
      tbrZoomFactor.TickStyle = TickStyle.Both;
      tbrZoomFactor.Value = 1;
      tbrZoomFactor.Scroll += new EventHandler(tbrZoomFactor_Scroll);
      // 
      // lblTitle
      // 
      resources.ApplyResources(lblTitle, "lblTitle");
      lblTitle.BackColor = Color.Transparent;
      lblTitle.ForeColor = Color.FromArgb(36, 109, 183);
      lblTitle.Name = "lblTitle";
      // 
      // tbxViewHeight_mm
      // 
      resources.ApplyResources(tbxViewHeight_mm, "tbxViewHeight_mm");
      tbxViewHeight_mm.Name = "tbxViewHeight_mm";
      tbxViewHeight_mm.Click += new EventHandler(tbxViewHeight_mm_Click);
      // 
      // lblViewHeight
      // 
      resources.ApplyResources(lblViewHeight, "lblViewHeight");
      lblViewHeight.Name = "lblViewHeight";
      // 
      // tbxViewHeight_Lines
      // 
      resources.ApplyResources(tbxViewHeight_Lines, "tbxViewHeight_Lines");
      tbxViewHeight_Lines.Name = "tbxViewHeight_Lines";
      tbxViewHeight_Lines.ReadOnly = true;
      // 
      // lblZoom
      // 
      resources.ApplyResources(lblZoom, "lblZoom");
      lblZoom.Name = "lblZoom";
      // 
      // tbrHardwareGain
      // 
      resources.ApplyResources(tbrHardwareGain, "tbrHardwareGain");
      tbrHardwareGain.Maximum = 100;
      tbrHardwareGain.Name = "tbrHardwareGain";
      tbrHardwareGain.TickFrequency = 10;
      tbrHardwareGain.TickStyle = TickStyle.Both;
      tbrHardwareGain.Value = 1;
      tbrHardwareGain.Scroll += new EventHandler(tbrHardwareGain_Scroll);
      // 
      // lblHardwareGain
      // 
      resources.ApplyResources(lblHardwareGain, "lblHardwareGain");
      lblHardwareGain.Name = "lblHardwareGain";
      // 
      // lblActualZoom
      // 
      resources.ApplyResources(lblActualZoom, "lblActualZoom");
      lblActualZoom.Name = "lblActualZoom";
      // 
      // lblActualBrightness
      // 
      resources.ApplyResources(lblActualBrightness, "lblActualBrightness");
      lblActualBrightness.Name = "lblActualBrightness";
      // 
      // cbxEnableGamma
      // 
      resources.ApplyResources(cbxEnableGamma, "cbxEnableGamma");
      cbxEnableGamma.Name = "cbxEnableGamma";
      cbxEnableGamma.UseVisualStyleBackColor = true;
      cbxEnableGamma.CheckedChanged += new EventHandler(cbxEnableGamma_CheckedChanged);
      // 
      // tbrGamma
      // 
      resources.ApplyResources(tbrGamma, "tbrGamma");
      tbrGamma.Maximum = 1000;
      tbrGamma.Minimum = 1;
      tbrGamma.Name = "tbrGamma";
      tbrGamma.TickFrequency = 100;
      tbrGamma.TickStyle = TickStyle.Both;
      tbrGamma.Value = 100;
      tbrGamma.Scroll += new EventHandler(tbrGamma_Scroll);
      // 
      // lblActualGamma
      // 
      resources.ApplyResources(lblActualGamma, "lblActualGamma");
      lblActualGamma.Name = "lblActualGamma";
      // 
      // lblEdgeEnhancement
      // 
      resources.ApplyResources(lblEdgeEnhancement, "lblEdgeEnhancement");
      lblEdgeEnhancement.Name = "lblEdgeEnhancement";
      // 
      // cbxEdgeEnhancement
      // 
      cbxEdgeEnhancement.DropDownStyle = ComboBoxStyle.DropDownList;
      resources.ApplyResources(cbxEdgeEnhancement, "cbxEdgeEnhancement");
      cbxEdgeEnhancement.FormattingEnabled = true;
      cbxEdgeEnhancement.Items.AddRange(new object[] { resources.GetString("cbxEdgeEnhancement.Items"), resources.GetString("cbxEdgeEnhancement.Items1"), resources.GetString("cbxEdgeEnhancement.Items2") });
      cbxEdgeEnhancement.Name = "cbxEdgeEnhancement";
      cbxEdgeEnhancement.SelectedIndexChanged += new EventHandler(cbxEdgeEnhancement_SelectedIndexChanged);
      // 
      // cbxWhiteBalance
      // 
      resources.ApplyResources(cbxWhiteBalance, "cbxWhiteBalance");
      cbxWhiteBalance.Name = "cbxWhiteBalance";
      cbxWhiteBalance.UseVisualStyleBackColor = true;
      cbxWhiteBalance.CheckedChanged += new EventHandler(cbxWhiteBalance_CheckedChanged);
      // 
      // tbxBlueCorr
      // 
      tbxBlueCorr.BackColor = Color.Blue;
      tbxBlueCorr.BorderStyle = BorderStyle.FixedSingle;
      tbxBlueCorr.Cursor = Cursors.Hand;
      resources.ApplyResources(tbxBlueCorr, "tbxBlueCorr");
      tbxBlueCorr.ForeColor = SystemColors.Window;
      tbxBlueCorr.Name = "tbxBlueCorr";
      tbxBlueCorr.ReadOnly = true;
      tbxBlueCorr.Click += new EventHandler(tbxBlueCorr_Click);
      // 
      // tbxGreenCorr
      // 
      tbxGreenCorr.BackColor = Color.Green;
      tbxGreenCorr.BorderStyle = BorderStyle.FixedSingle;
      tbxGreenCorr.Cursor = Cursors.Hand;
      resources.ApplyResources(tbxGreenCorr, "tbxGreenCorr");
      tbxGreenCorr.ForeColor = SystemColors.Window;
      tbxGreenCorr.Name = "tbxGreenCorr";
      tbxGreenCorr.ReadOnly = true;
      tbxGreenCorr.Click += new EventHandler(tbxGreenCorr_Click);
      // 
      // tbxRedCorr
      // 
      tbxRedCorr.BackColor = Color.Red;
      tbxRedCorr.BorderStyle = BorderStyle.FixedSingle;
      tbxRedCorr.Cursor = Cursors.Hand;
      resources.ApplyResources(tbxRedCorr, "tbxRedCorr");
      tbxRedCorr.ForeColor = SystemColors.Window;
      tbxRedCorr.Name = "tbxRedCorr";
      tbxRedCorr.ReadOnly = true;
      tbxRedCorr.Click += new EventHandler(tbxRedCorr_Click);
      // 
      // cbxHardwareTrigger
      // 
      resources.ApplyResources(cbxHardwareTrigger, "cbxHardwareTrigger");
      cbxHardwareTrigger.Name = "cbxHardwareTrigger";
      cbxHardwareTrigger.UseVisualStyleBackColor = true;
      cbxHardwareTrigger.CheckedChanged += new EventHandler(cbxHardwareTrigger_CheckedChanged);
      // 
      // butToggleOutputs
      // 
      resources.ApplyResources(butToggleOutputs, "butToggleOutputs");
      butToggleOutputs.ForeColor = Color.DimGray;
      butToggleOutputs.Name = "butToggleOutputs";
      butToggleOutputs.UseVisualStyleBackColor = true;
      butToggleOutputs.Click += new EventHandler(butToggleOutputs_Click);
      // 
      // tbxUSaturation
      // 
      resources.ApplyResources(tbxUSaturation, "tbxUSaturation");
      tbxUSaturation.Name = "tbxUSaturation";
      tbxUSaturation.Click += new EventHandler(tbxUSaturation_Click);
      // 
      // tbxVSaturation
      // 
      resources.ApplyResources(tbxVSaturation, "tbxVSaturation");
      tbxVSaturation.Name = "tbxVSaturation";
      tbxVSaturation.Click += new EventHandler(tbxVSaturation_Click);
      // 
      // lblUSaturation
      // 
      resources.ApplyResources(lblUSaturation, "lblUSaturation");
      lblUSaturation.Name = "lblUSaturation";
      // 
      // lblVSaturation
      // 
      resources.ApplyResources(lblVSaturation, "lblVSaturation");
      lblVSaturation.Name = "lblVSaturation";
      // 
      // cbxLeftRightMirror
      // 
      resources.ApplyResources(cbxLeftRightMirror, "cbxLeftRightMirror");
      cbxLeftRightMirror.Name = "cbxLeftRightMirror";
      cbxLeftRightMirror.UseVisualStyleBackColor = true;
      cbxLeftRightMirror.CheckedChanged += new EventHandler(cbxLeftRightMirror_CheckedChanged);
      // 
      // cbxUpDownMirror
      // 
      resources.ApplyResources(cbxUpDownMirror, "cbxUpDownMirror");
      cbxUpDownMirror.Name = "cbxUpDownMirror";
      cbxUpDownMirror.UseVisualStyleBackColor = true;
      cbxUpDownMirror.CheckedChanged += new EventHandler(cbxUpDownMirror_CheckedChanged);
      // 
      // UserControlWindow
      // 
      UserControlWindow.BackColor = Color.Gainsboro;
      UserControlWindow.BackgroundImage = Properties.Resources.TubeScanBackGround1;
      resources.ApplyResources(UserControlWindow, "UserControlWindow");
      UserControlWindow.MaximumSize = new Size(12000, 4500);
      UserControlWindow.Name = "UserControlWindow";
      UserControlWindow.TabStop = false;
      // 
      // butShoot
      // 
      resources.ApplyResources(butShoot, "butShoot");
      butShoot.Name = "butShoot";
      butShoot.UseVisualStyleBackColor = true;
      butShoot.Click += new EventHandler(butShoot_Click);
      // 
      // TubeScanMain
      // 
      resources.ApplyResources(this, "$this");
      AutoScaleMode = AutoScaleMode.Font;
      BackColor = Color.FromArgb(172, 177, 181);
      ControlBox = false;
      Controls.Add(butShoot);
      Controls.Add(cbxUpDownMirror);
      Controls.Add(cbxLeftRightMirror);
      Controls.Add(lblVSaturation);
      Controls.Add(lblUSaturation);
      Controls.Add(tbxBlueCorr);
      Controls.Add(tbxGreenCorr);
      Controls.Add(tbxRedCorr);
      Controls.Add(cbxHardwareTrigger);
      Controls.Add(cbxWhiteBalance);
      Controls.Add(cbxEnableGamma);
      Controls.Add(lblActualGamma);
      Controls.Add(lblActualBrightness);
      Controls.Add(lblActualZoom);
      Controls.Add(lblTitle);
      Controls.Add(tbrGamma);
      Controls.Add(tbrHardwareGain);
      Controls.Add(tbrZoomFactor);
      Controls.Add(tbxImageNo);
      Controls.Add(panel1);
      Controls.Add(butStop);
      Controls.Add(butExitProgram);
      Controls.Add(butToggleOutputs);
      Controls.Add(butSaveImage);
      Controls.Add(butStartWhiteBalance);
      Controls.Add(butStartCameraCalibration);
      Controls.Add(cbxEdgeEnhancement);
      Controls.Add(cbxFlashDuration);
      Controls.Add(tbxViewHeight_Lines);
      Controls.Add(tbxStripeHeight_Lines);
      Controls.Add(lblEdgeEnhancement);
      Controls.Add(lblFlashDuration);
      Controls.Add(lblViewHeight);
      Controls.Add(lblStripeHeight);
      Controls.Add(tbxViewHeight_mm);
      Controls.Add(lblZoom);
      Controls.Add(lblHardwareGain);
      Controls.Add(lblCameraResolution);
      Controls.Add(tbxStripeHeight_mm);
      Controls.Add(tbxVSaturation);
      Controls.Add(tbxUSaturation);
      Controls.Add(tbxCameraResolution);
      Controls.Add(lblCopyright);
      DoubleBuffered = true;
      FormBorderStyle = FormBorderStyle.FixedSingle;
      MaximizeBox = false;
      Name = "TubeScanMain";
      Load += new EventHandler(TubeScanMain_Load);
      panel1.ResumeLayout(false);
      ((System.ComponentModel.ISupportInitialize)(tbrZoomFactor)).EndInit();
      ((System.ComponentModel.ISupportInitialize)(tbrHardwareGain)).EndInit();
      ((System.ComponentModel.ISupportInitialize)(tbrGamma)).EndInit();
      ((System.ComponentModel.ISupportInitialize)(UserControlWindow)).EndInit();
      ResumeLayout(false);
      PerformLayout();
    }
    /// <summary>
    /// Title label with a transparent background; nothing below changes it at run time.
    /// </summary>
    internal Label lblTitle;

    /// <summary>
    /// Full-height bitmap built from the last striped buffer; it is replaced on each drawn frame,
    /// the previous one is disposed, and shoot and save both write from it.
    /// </summary>
    Bitmap CalibBitmap;
    /// <summary>
    /// Passed to the worker's ThreadSignalFunction when the thread starts.
    /// </summary>
    private nint mImageBuffer = IntPtr.Zero;
    /// <summary>
    /// Worker object that owns the camera through m_uEye; it is null while no worker exists, and
    /// StartuEyeThread creates one only in that case.
    /// </summary>
    uEyeThreadClass mEyeThreadClass = null;
    /// <summary>
    /// Thread that runs ThreadSignalFunction; threadStop joins it and sets it to null.
    /// </summary>
    private Thread mEyeThread = null;
    #endregion

    #region Init
    /// <summary>
    /// Only builds the controls; buffers and the capture worker are set up in Load.
    /// </summary>
    public TubeScanMain()
		{
			InitializeComponent();
		}

    /// <summary>
    /// Display scale for the picture box; 1 means fit the panel width, and higher values come from
    /// tbrZoomFactor.
    /// </summary>
    private int ZoomFactor = 1;

    [System.Security.Permissions.PermissionSetAttribute(System.Security.Permissions.SecurityAction.Demand, Name = "FullTrust")]
    protected override void WndProc(ref Message m)
    {
      // The capture thread posts WM_NEW_FRAME with the ready buffer index in WParam, so the image
      // work runs on the UI thread.
      if (m.Msg == User32.WM_NEW_FRAME)
      {
        threadStripedImageReady(m.WParam.ToInt32());
      }

      // Base handling runs for every message, including WM_NEW_FRAME after the frame has been
      // drawn, so default processing is never skipped.
      base.WndProc(ref m);
    }

    /// <summary>
    /// Order matters: config directory, then derived heights and control values, then buffers, and
    /// only then the capture worker.
    /// </summary>
    private void TubeScanMain_Load(object sender, EventArgs e)
    {
      // Later saves of the white-balance image and LUT write into this directory, so it is created
      // up front if it is missing.
      if( !Directory.Exists(Globals.pathNycamConfig))
      {
        Directory.CreateDirectory(Globals.pathNycamConfig);
      }


      // Rounds stripe height to lines, then ">> 1 << 1" clears the low bit so the line count is
      // always even. The + 0.5 pushes the value up before rounding, e.g. 10 mm / 0.05 mm = 200 +
      // 0.5 = 200.5, which rounds to 200 (banker's rounding to even) and stays 200 after the even
      // step.
      Globals.CameraStripeHeight = (int)Math.Round(Globals.PhysicalStripeHeight_mm / Globals.CameraResolution_mm + 0.5, 0) >> 1 << 1;
      // Five decimals, because resolutions are small fractions of a millimetre.
      tbxCameraResolution.Text = Globals.CameraResolution_mm.ToString("#0.00000");
      // Physical height is written back from the even line count so the mm value shown always
      // matches whole camera lines.
      Globals.PhysicalStripeHeight_mm = Globals.CameraResolution_mm * Globals.CameraStripeHeight;
      tbxStripeHeight_mm.Text = Globals.PhysicalStripeHeight_mm.ToString("#0.000");
      tbxStripeHeight_Lines.Text = Globals.CameraStripeHeight.ToString();

      // View height goes the other way from stripe height: mm is derived from the stored line
      // count, with no rounding step.
      Globals.PhysicalViewHeight_mm = Globals.CameraViewHeight * Globals.CameraResolution_mm;
      tbxViewHeight_mm.Text = Globals.PhysicalViewHeight_mm.ToString("#0.000");
      tbxViewHeight_Lines.Text = Globals.CameraViewHeight.ToString();

      // This runs before StartuEyeThread, so the change handlers see a null worker; nothing is
      // sent to the camera and the stored indices are not rewritten.
      cbxFlashDuration.SelectedIndex = Globals.FlashDurationIndex;
      cbxEdgeEnhancement.SelectedIndex = Globals.EdgeEnhancementIndex;
      // The action buttons stay hidden until UpdateInfos finds an open camera; the save, trigger
      // and toggle buttons wait for a calibration mode.
      butSaveImage.Visible = false;
      butStartCameraCalibration.Visible = false;
      butStartWhiteBalance.Visible = false;
      butStop.Visible = false;
      cbxHardwareTrigger.Visible = false;
      butToggleOutputs.Visible = false;
      butShoot.Visible = false;

      // Controls start from the stored white-balance averages and saturation values.
      tbxRedCorr.Text = Globals.WhiteBalRedAverage.ToString();
      tbxBlueCorr.Text = Globals.WhiteBalBlueAverage.ToString();
      tbxGreenCorr.Text = Globals.WhiteBalGreenAverage.ToString();
      tbxUSaturation.Text = Globals.USaturation.ToString();
      tbxVSaturation.Text = Globals.VSaturation.ToString();

      for (int i = 0; i < 4; i++)
      {
        // Four striped buffers indexed 0..3, each tall enough for twice the maximum repeat height
        // in lines, e.g. 2 * 50 mm / 0.05 mm = 2000 rows.
        Globals.StripedBitmapBuffer[i] = new ExclusiveNativeBuffer(i, Globals.StripeWidth, (Int32)(2 * Globals.PhysicalRepeatHeightmax_mm / Globals.CameraResolution_mm));
      }
      // White-balance buffer covers the full sensor height, matching the full-height AOI used in
      // white-balance mode.
      Globals.WhiteBalBuffer = new ExclusiveNativeBuffer(0, Globals.StripeWidth, Globals.SensorHeight);

      // Buffers must exist before the capture thread starts, because frame messages index into
      // StripedBitmapBuffer.
      StartuEyeThread();
    }

    /// <summary>
    /// Does nothing while a worker object already exists.
    /// </summary>
    private void StartuEyeThread()
    {
      if (mEyeThreadClass == null)
      {
        // Any earlier worker is stopped and joined before a new one is made, so only one capture
        // thread runs at a time.
        threadStop();

        mEyeThreadClass = new uEyeThreadClass();
        // Handle is read here on the UI thread and passed in, so the worker never touches the
        // form's Handle property itself.
        IntPtr iHandle = this.Handle;
        // The lambda captures mImageBuffer, the form and the handle, so the worker gets them when
        // the thread starts.
        mEyeThread = new Thread(new ThreadStart(() => { mEyeThreadClass.ThreadSignalFunction(mImageBuffer, this, iHandle); }));
        // Highest priority keeps frame delivery ahead of other work; as a background thread it
        // does not keep the process alive by itself.
        mEyeThread.Priority = ThreadPriority.Highest;
        mEyeThread.IsBackground = true;
        mEyeThread.Start();

      }
    }

    private void LoadApplicationSettings()
    {
    }
    #endregion
    #region Thread Handler
    /// <summary>
    /// Runs on the UI thread for each posted frame; aStripedImageReady must be 0..3, the range of
    /// StripedBitmapBuffer.
    /// </summary>
    public void threadStripedImageReady(int aStripedImageReady)
    {
      // Any index outside 0..3 would throw here, before any drawing.
      tbxImageNo.Text = Globals.StripedBitmapBuffer[aStripedImageReady].PosIndex.ToString();

      // Zoom 1 fits the panel width; higher zoom makes the picture box wider than the panel by
      // whole multiples of the columns.
      if (ZoomFactor == 1)
      {
        UserControlWindow.Width = panel1.Width;
      }
      else
      {
        UserControlWindow.Width = Globals.StripedBitmapBuffer[aStripedImageReady].ColumnsInUse * ZoomFactor;
      }
      // Zoom mode scales the image into the box and keeps its aspect ratio.
      UserControlWindow.SizeMode = PictureBoxSizeMode.Zoom;

      // The old image and bitmap are captured before replacement so they can be disposed once the
      // new ones are in place.
      Image oldImage = UserControlWindow.Image;
      Bitmap oldCalibBitmap = CalibBitmap;

      // In CalibMode 0 neither branch runs, so CalibBitmap stays the same and nothing is disposed
      // below.
      if (Globals.CalibMode == 1)
      {
        // Mode 1 shows the whole buffer: height is RowsInUse times zoom, e.g. 400 rows at zoom 3
        // gives 1200 pixels.
        UserControlWindow.Height = Globals.StripedBitmapBuffer[aStripedImageReady].RowsInUse * ZoomFactor;
        CalibBitmap = nqUtilities.CreateBitmapFromBuffer(Globals.StripedBitmapBuffer[aStripedImageReady].ColumnsInUse, Globals.StripedBitmapBuffer[aStripedImageReady].RowsInUse, 0, Globals.StripedBitmapBuffer[aStripedImageReady]);
        UserControlWindow.Image = CalibBitmap;
      }
      else if (Globals.CalibMode == 2)
      {
        // Same even-line rounding as the view height setter, so the crop height agrees with the
        // AOI lines.
        int ActViewHeight = (int)Math.Round((Globals.PhysicalViewHeight_mm / Globals.CameraResolution_mm), 0) >> 1 << 1;

        UserControlWindow.Height = ActViewHeight * ZoomFactor;
        CalibBitmap = nqUtilities.CreateBitmapFromBuffer(Globals.StripedBitmapBuffer[aStripedImageReady].ColumnsInUse, Globals.StripedBitmapBuffer[aStripedImageReady].RowsInUse, 0, Globals.StripedBitmapBuffer[aStripedImageReady]);
        // Takes ActViewHeight rows centred on the sensor middle, e.g. SensorHeight 1024 and
        // ActViewHeight 200 gives rows 412..611.
        Rectangle cropRect = new Rectangle(0, (Globals.SensorHeight / 2) - (ActViewHeight / 2), Globals.StripedBitmapBuffer[aStripedImageReady].ColumnsInUse, ActViewHeight);
        // The picture box shows only the cropped copy, while CalibBitmap keeps the full-height
        // bitmap, so shoot and save write the full height.
        Bitmap src = CalibBitmap;
        Bitmap target = null;
        target = src.Clone(cropRect, src.PixelFormat);
        UserControlWindow.Image = target;
      }

      // In mode 1 the old image is the old CalibBitmap, so the guard disposes it once; in mode 2
      // the old crop is a separate bitmap and is disposed on its own.
      if (CalibBitmap != oldCalibBitmap)
      {
        if (oldImage != null && oldImage != oldCalibBitmap) oldImage.Dispose();
        if (oldCalibBitmap != null) oldCalibBitmap.Dispose();
      }

      // save shoot
      if (Globals.bShoot)
      {
        // Set by butShoot_Click and cleared before the save, so one click writes one frame.
        Globals.bShoot = false;
        // Writes the full CalibBitmap as PNG to a fixed file, overwriting any earlier shot.
        CalibBitmap.Save("c:\\temp\\shoot.png", System.Drawing.Imaging.ImageFormat.Png);
      }

      // One-shot request; the flag is cleared first so a later frame does not save again while the
      // message box is open.
      if (Globals.bSaveImage == true)
      {
        Globals.bSaveImage = false;
        // Base file name inside the config directory; the serial-number variants are derived from
        // it by string replacement.
        string WhiteBalFile = Path.Combine(Globals.pathNycamConfig, Globals.WhiteBalanceFileName);
        // Two files are written only when copying is requested and a serial is set; otherwise a
        // single file carries the serial in its name.
        if (Globals.bCopyImage == true && Globals.SerialNumber != "")
        {
          CalibBitmap.Save(WhiteBalFile);
          // The serial number is put before the ".bmp" extension, e.g. "wb.bmp" with serial "123"
          // becomes "wb123.bmp".
          string WhiteBalFileSN = WhiteBalFile.Replace(".bmp", Globals.SerialNumber + ".bmp");
          CalibBitmap.Save(WhiteBalFileSN);
          MessageBox.Show("Image was created under " + WhiteBalFile + " and " + WhiteBalFileSN);
        }
        else
        {
          WhiteBalFile = WhiteBalFile.Replace(".bmp", Globals.SerialNumber + ".bmp");
          CalibBitmap.Save(WhiteBalFile);
          MessageBox.Show("Image was created under " + WhiteBalFile);
        }
        // The serial is cleared after each save so the next save needs a new one.
        Globals.SerialNumber = "";
      }
    }

    /// <summary>
    /// Public entry to UpdateInfos for callers outside the form.
    /// </summary>
    public void threadUpdateInfos()
    {
      UpdateInfos();
    }
    #endregion Thread Handler
    /// <summary>
    /// Refreshes the status line with the SDK version and camera count, and reveals the mode
    /// buttons once the camera is open.
    /// </summary>
    private void UpdateInfos()
    {

      int Version = uEye.GetDLLVersion();


      // The packed DLL version is split into major (top byte), minor (next byte) and build (low 16
      // bits).
      string CurrentSDK = string.Format("Brilato Systems SDK Version {0}.{1}.{2}", Version >> 24, Version >> 16 & 255, Version & 65535);

      int nCamera = 0;
      // The count is returned through the ref argument, so nCamera stays 0 if nothing is reported.
      uEye.GetNumberOfCameras(ref nCamera);

      string nCameraString = string.Format("Connected cameras: {0}", nCamera);
      lblCopyright.Text = CurrentSDK + "   " + nCameraString;

      // Calibration and white-balance buttons are shown only once the camera reports open.
      if (mEyeThreadClass.m_uEye.IsOpen())
      {
        uEye.SENSORINFO SensorInfo = new uEye.SENSORINFO();
        mEyeThreadClass.m_uEye.GetSensorInfo(ref SensorInfo);
        uEye.CAMINFO CameraInfo = new uEye.CAMINFO();
        mEyeThreadClass.m_uEye.GetCameraInfo(ref CameraInfo);

        butStartCameraCalibration.Visible = true;
        butStartWhiteBalance.Visible = true;
        butStop.Visible = true;
      }
    }

    #region Thread Methods
    /// <summary>
    /// Asks the worker to stop and blocks until it ends; both references are then cleared so
    /// StartuEyeThread can make a new one.
    /// </summary>
    private void threadStop()
    {
      if (mEyeThread != null && mEyeThreadClass != null)
      {
        // Join blocks the calling UI thread until the worker's loop returns.
        mEyeThreadClass.RequestStop();
        mEyeThread.Join();
        mEyeThread = null;
        mEyeThreadClass = null;
      }
    }
    #endregion

    /// <summary>
    /// Live video is stopped around the AOI change with pauses on each side. The vertical offset
    /// centres Height on the sensor, adds Offset and is made even, e.g. (1024 - 200) / 2 + 10 =
    /// 422.
    /// </summary>
    void SetStripeAOI(int Width, int Height, int Offset)
    {
      // The 200 ms pauses on both sides give the camera time to stop before the AOI changes and to
      // settle before capture restarts.
      mEyeThreadClass.m_uEye.StopLiveVideo(0);
      Thread.Sleep(200);
      // A nonzero result only shows a message; live video is restarted either way.
      if (mEyeThreadClass.set_stripeAOI(Width, Height, 0, ((Globals.SensorHeight - Height) / 2) + Offset >> 1 << 1) != 0)
        MessageBox.Show("Set Stripe AOI not successful, please initialize camera");
      Thread.Sleep(200);
      mEyeThreadClass.m_uEye.CaptureVideo(1);
    }


    /// <summary>
    /// Shows the keyboard modally and returns new_int_value after it closes; the dialog is disposed
    /// by hand because ShowDialog does not dispose it.
    /// </summary>
    public int get_int_value_from_numerical_keyboard(int old_value)
    {
      NumKeyboard nk = new NumKeyboard();
      nk.old_int_value = old_value;
      nk.ShowDialog();
      int new_value = nk.new_int_value;
      nk.Dispose();
      return new_value;
    }

    /// <summary>
    /// Same pattern as the int version, using the float fields.
    /// </summary>
    public float get_float_value_from_numerical_keyboard(float old_value)
    {
      NumKeyboard nk = new NumKeyboard();
      nk.old_float_value = old_value;
      nk.ShowDialog();
      float new_value = nk.new_float_value;
      nk.Dispose();
      return new_value;
    }

    private void tbrZoomFactor_Scroll(object sender, EventArgs e)
    {
      // Takes effect on the next frame drawn, not right away.
      ZoomFactor = tbrZoomFactor.Value;
      lblActualZoom.Text = tbrZoomFactor.Value.ToString();
    }

    private void tbrHardwareGain_Scroll(object sender, EventArgs e)
    {
      // Only the first gain argument carries the trackbar value, 0 to 100; the other three are
      // passed as -1.
      mEyeThreadClass.set_HardwareGain(tbrHardwareGain.Value, -1, -1, -1);
      lblActualBrightness.Text = tbrHardwareGain.Value.ToString();
    }

    private void tbxCameraResolution_Click(object sender, EventArgs e)
    {
      float lCameraResolution = get_float_value_from_numerical_keyboard(Globals.CameraResolution_mm);
      // Values under 0.01 mm are replaced by 0.005, so the divisions below never use zero or a
      // negative resolution.
      if (lCameraResolution < .01) lCameraResolution = .005f;
      Globals.CameraResolution_mm = lCameraResolution;

      // Both heights are re-derived from their mm values with the new resolution, then snapped
      // back to even line counts.
      Globals.CameraStripeHeight = (int)Math.Round(Globals.PhysicalStripeHeight_mm / Globals.CameraResolution_mm + 0.5, 0) >> 1 << 1;
      Globals.PhysicalStripeHeight_mm = Globals.CameraResolution_mm * Globals.CameraStripeHeight;
      Globals.CameraViewHeight = (int)Math.Round((Globals.PhysicalViewHeight_mm / Globals.CameraResolution_mm), 0) >> 1 << 1;
      Globals.PhysicalViewHeight_mm = Globals.CameraViewHeight * Globals.CameraResolution_mm;

      tbxCameraResolution.Text = Globals.CameraResolution_mm.ToString("#0.00000");
      tbxStripeHeight_mm.Text = Globals.PhysicalStripeHeight_mm.ToString("#0.000");
      tbxStripeHeight_Lines.Text = Globals.CameraStripeHeight.ToString();
      tbxViewHeight_mm.Text = Globals.PhysicalViewHeight_mm.ToString("#0.000");
      tbxViewHeight_Lines.Text = Globals.CameraViewHeight.ToString();

      // The AOI is set from the new view height, since the view determines the captured lines.
      SetStripeAOI(Globals.StripeWidth, Globals.CameraViewHeight, Globals.StripeOffset);
    }

    private void tbxStripeHeight_mm_Click(object sender, EventArgs e)
    {
      // Example: entering 1.5 mm gives 2 mm, which at 0.05 mm resolution is 2 / 0.05 + 0.5 = 40.5,
      // rounding to 40 lines.
      float lPhysicalStripeHeight = get_float_value_from_numerical_keyboard(Globals.PhysicalStripeHeight_mm);
      // Stripe height is held between 2 mm and the current view height, so the stripe never
      // exceeds the view.
      if (lPhysicalStripeHeight < 2) lPhysicalStripeHeight = 2;
      if (lPhysicalStripeHeight > Globals.PhysicalViewHeight_mm) lPhysicalStripeHeight = Globals.PhysicalViewHeight_mm;
      // Only globals change here; the camera AOI is not reset, since the AOI follows view height.
      Globals.CameraStripeHeight = (int)Math.Round(lPhysicalStripeHeight / Globals.CameraResolution_mm + 0.5, 0) >> 1 << 1;
      Globals.PhysicalStripeHeight_mm = Globals.CameraStripeHeight * Globals.CameraResolution_mm;
      tbxStripeHeight_mm.Text = Globals.PhysicalStripeHeight_mm.ToString("#0.000");
      tbxStripeHeight_Lines.Text = Globals.CameraStripeHeight.ToString();
    }
    private void tbxViewHeight_mm_Click(object sender, EventArgs e)
    {
      float lPhysicalViewHeight = get_float_value_from_numerical_keyboard(Globals.PhysicalViewHeight_mm);
      // View height may not fall below stripe height, the reverse of the stripe limit.
      if (lPhysicalViewHeight < Globals.PhysicalStripeHeight_mm) lPhysicalViewHeight = Globals.PhysicalStripeHeight_mm;
      // Unlike stripe height, no 0.5 is added here, e.g. 10.02 mm / 0.05 = 200.4 rounds to 200 and
      // stays even; there is no upper limit in this handler.
      Globals.CameraViewHeight = (int)Math.Round((lPhysicalViewHeight / Globals.CameraResolution_mm), 0) >> 1 << 1;
      Globals.PhysicalViewHeight_mm = Globals.CameraViewHeight * Globals.CameraResolution_mm;
      tbxViewHeight_mm.Text = Globals.PhysicalViewHeight_mm.ToString("#0.000");
      tbxViewHeight_Lines.Text = Globals.CameraViewHeight.ToString();
      // The camera AOI follows the new view height at once.
      SetStripeAOI(Globals.StripeWidth, Globals.CameraViewHeight, Globals.StripeOffset);

    }
    private void cbxFlashDuration_SelectedIndexChanged(object sender, EventArgs e)
    {
      // Selection changes fired before the worker exists only change the list; nothing is sent to
      // the camera.
      if (mEyeThreadClass != null)
      {
        // Flash duration is coded in the two top bits of I2C_IO (192 = both set). Mask 63 clears
        // them and keeps the lower six bits.
        switch (cbxFlashDuration.SelectedIndex)
        {
          case 0:
            Globals.I2C_IO |= 192; //set both bits
            break;
          case 1:
            Globals.I2C_IO &= 63; //clear both bits
            Globals.I2C_IO |= 128; //set high bit
            break;
          case 2:
            Globals.I2C_IO &= 63; //clear both bits
            Globals.I2C_IO |= 64; //set low bit
            break;
          case 3:
            Globals.I2C_IO &= 63; //clear both bits
            break;
        }
        // The index is stored only after the bits are set; send_I2C then gets
        // Globals.PhysicalStripeHeight along with the updated I2C_IO.
        Globals.FlashDurationIndex = cbxFlashDuration.SelectedIndex;
        mEyeThreadClass.send_I2C(Globals.PhysicalStripeHeight, Globals.I2C_IO);
      }
    }

    /// <summary>
    /// The worker is stopped and joined before the form closes, so no frame messages arrive after
    /// that.
    /// </summary>
    private void butExitProgram_Click(object sender, EventArgs e)
    {
      threadStop();
      Close();

    }

    /// <summary>
    /// Switches to stripe calibration: save is hidden, the trigger and toggle controls are shown,
    /// and live video pauses 1000 ms before the AOI change.
    /// </summary>
    private void butStartCameraCalibration_Click(object sender, EventArgs e)
    {

      butSaveImage.Visible = false;
      cbxHardwareTrigger.Visible = true;
      butToggleOutputs.Visible = true;
      mEyeThreadClass.m_uEye.StopLiveVideo(0);
      Thread.Sleep(1000);
      // Calibration uses the view height AOI, centred and made even like SetStripeAOI, with the
      // calibration trigger delay.
      Globals.CameraViewHeight = (int)Math.Round((Globals.PhysicalViewHeight_mm / Globals.CameraResolution_mm), 0) >> 1 << 1;
      mEyeThreadClass.set_stripeAOI(Globals.StripeWidth, Globals.CameraViewHeight, 0, (Globals.SensorHeight - Globals.CameraViewHeight) / 2 + Globals.StripeOffset >> 1 << 1);
      mEyeThreadClass.set_TriggerDelay(Globals.TriggerDelayCameraCalibration);
      // CalibMode is set before capture restarts, so the first new frame is drawn as a full
      // buffer.
      Globals.CalibMode = 1;
      mEyeThreadClass.m_uEye.CaptureVideo(1);
    }

    /// <summary>
    /// Switches to white-balance capture over the full sensor height, with a 1000 ms pause after
    /// stopping video.
    /// </summary>
    private void butStartWhiteBalance_Click(object sender, EventArgs e)
    {
      mEyeThreadClass.m_uEye.StopLiveVideo(0);
      Thread.Sleep(1000);
      // White balance uses the full sensor height, so the centring term is zero and only
      // StripeOffset moves the AOI.
      Globals.CameraViewHeight = Globals.SensorHeight;
      // Example: SensorHeight 1024 and StripeOffset 10 give (1024 - 1024) / 2 + 10 = 10, already
      // even.
      mEyeThreadClass.set_stripeAOI(Globals.StripeWidth, Globals.CameraViewHeight, 0, (Globals.SensorHeight - Globals.CameraViewHeight) / 2 + Globals.StripeOffset >> 1 << 1);
      mEyeThreadClass.set_TriggerDelay(Globals.TriggerDelayWhiteBalance);
      // In mode 2 the crop in threadStripedImageReady comes from PhysicalViewHeight_mm, not from
      // the CameraViewHeight just set here.
      Globals.CalibMode = 2;
      mEyeThreadClass.m_uEye.CaptureVideo(1);
      // Save is offered only in white-balance mode and hidden again by Stop or by camera
      // calibration.
      butSaveImage.Visible = true;
    }

    private void butStop_Click(object sender, EventArgs e)
    {
      // With mode 0, frames still arriving are not drawn, and the last image stays on screen.
      Globals.CalibMode = 0;
      butSaveImage.Visible = false;
      mEyeThreadClass.m_uEye.StopLiveVideo(0);
    }

    private void butSaveImage_Click(object sender, EventArgs e)
    {
      // Opens the SerialNumber form without blocking; the save itself happens in
      // threadStripedImageReady once Globals.bSaveImage is set.
      SerialNumber frmSerialNumber = new SerialNumber();
      frmSerialNumber.Show();
    }

    private void cbxEnableGamma_CheckedChanged(object sender, EventArgs e)
    {
      if (cbxEnableGamma.Checked)
      {
        tbrGamma.Visible = true;
        lblActualGamma.Visible = true;
        lblActualGamma.Text = tbrGamma.Value.ToString();
        // Hardware gamma is switched on only when enabling; the off path only resets the value.
        mEyeThreadClass.m_uEye.SetHardwareGamma(1);
        mEyeThreadClass.m_uEye.SetGamma(tbrGamma.Value);
      }
      else
      {
        tbrGamma.Visible = false;
        lblActualGamma.Visible = false;
        lblActualGamma.Text = tbrGamma.Value.ToString();
        // Turning gamma off sets it to 100, the trackbar's default value.
        mEyeThreadClass.m_uEye.SetGamma(100);
      }
    }

    private void tbrGamma_Scroll(object sender, EventArgs e)
    {
      // The camera gets each trackbar position directly, from 1 to 1000.
      lblActualGamma.Text = tbrGamma.Value.ToString();
      mEyeThreadClass.m_uEye.SetGamma(tbrGamma.Value);
    }

    private void cbxEdgeEnhancement_SelectedIndexChanged(object sender, EventArgs e)
    {
      if (mEyeThreadClass != null)
      {
        // The index is stored even when the camera call fails, so the next start restores this
        // selection.
        Globals.EdgeEnhancementIndex = cbxEdgeEnhancement.SelectedIndex;
        // List index 1 maps to camera level 2 and index 2 to level 1; any other index turns edge
        // enhancement off.
        if (Globals.EdgeEnhancementIndex == 1)
        {
          mEyeThreadClass.m_uEye.SetEdgeEnhancement(2);
        }
        else if (Globals.EdgeEnhancementIndex == 2)
        {
          mEyeThreadClass.m_uEye.SetEdgeEnhancement(1);
        }
        else
        {
          mEyeThreadClass.m_uEye.SetEdgeEnhancement(0);
        }
      }
    }

    private void tbxRedCorr_Click(object sender, EventArgs e)
    {
      // The keyboard's result is stored first and then clamped, so the global briefly holds an
      // out-of-range value.
      Globals.WhiteBalRedAverage = get_int_value_from_numerical_keyboard(Globals.WhiteBalRedAverage);
      // Channel averages are clamped to 0..255, the byte range used by the LUT calculation.
      if (Globals.WhiteBalRedAverage > 255) Globals.WhiteBalRedAverage = 255;
      if (Globals.WhiteBalRedAverage < 0) Globals.WhiteBalRedAverage = 0;
      tbxRedCorr.Text = Globals.WhiteBalRedAverage.ToString();

      ReCalculateWhtBalLUT();
      // Unchecking white balance after a manual edit lets the user turn it on again to apply the
      // new LUT.
      cbxWhiteBalance.Checked = false;
    }

    private void tbxGreenCorr_Click(object sender, EventArgs e)
    {
      Globals.WhiteBalGreenAverage = get_int_value_from_numerical_keyboard(Globals.WhiteBalGreenAverage);
      if (Globals.WhiteBalGreenAverage > 255) Globals.WhiteBalGreenAverage = 255;
      if (Globals.WhiteBalGreenAverage < 0) Globals.WhiteBalGreenAverage = 0;
      tbxGreenCorr.Text = Globals.WhiteBalGreenAverage.ToString();

      // The LUT is rebuilt from all three current averages, not just the changed one.
      ReCalculateWhtBalLUT();
      cbxWhiteBalance.Checked = false;
    }

    private void tbxBlueCorr_Click(object sender, EventArgs e)
    {
      Globals.WhiteBalBlueAverage = get_int_value_from_numerical_keyboard(Globals.WhiteBalBlueAverage);
      if (Globals.WhiteBalBlueAverage > 255) Globals.WhiteBalBlueAverage = 255;
      if (Globals.WhiteBalBlueAverage < 0) Globals.WhiteBalBlueAverage = 0;
      tbxBlueCorr.Text = Globals.WhiteBalBlueAverage.ToString();

      ReCalculateWhtBalLUT();
      cbxWhiteBalance.Checked = false;
    }

    /// <summary>
    /// Live video is stopped for the LUT rebuild and restarted after; the mirror flags are passed
    /// so the LUT matches the image orientation.
    /// </summary>
    private void ReCalculateWhtBalLUT()
    {
      // Live video is held for 1000 ms before the rebuild, and capture restarts even if the
      // calculation returns early.
      mEyeThreadClass.m_uEye.StopLiveVideo(0);
      Thread.Sleep(1000);
      // The averages are passed in blue, green, red order, followed by both mirror flags and the
      // fixed arguments 8 and 6.
      nqCalc.CalculateWhtBalLUT(Globals.WhiteBalBuffer, Globals.pathNycamConfig, Globals.WhiteBalanceFileName, Globals.WhiteBalBlueAverage, Globals.WhiteBalGreenAverage, Globals.WhiteBalRedAverage,
                                    Globals.bUpDownMirror, Globals.bLeftRightMirror, 8, 6);
      mEyeThreadClass.m_uEye.CaptureVideo(1);
    }

    private void cbxWhiteBalance_CheckedChanged(object sender, EventArgs e)
    {
      // White balance turns on only while a capture mode is active; otherwise the flag is cleared
      // even if the box is checked.
      if (Globals.CalibMode > 0 && cbxWhiteBalance.Checked)
      {
        Globals.bWhiteBalance = true;
        ReCalculateWhtBalLUT();
      }
      else
      {
        Globals.bWhiteBalance = false;
      }
    }

    private void cbxHardwareTrigger_CheckedChanged(object sender, EventArgs e)
    {
      // The trigger mode is changed while video is stopped; unlike the AOI changes, there is no
      // pause here.
      mEyeThreadClass.m_uEye.StopLiveVideo(0);
      if (cbxHardwareTrigger.Checked)
      {
        mEyeThreadClass.m_uEye.SetExternalTrigger(4097);
      }
      else
      {
        mEyeThreadClass.m_uEye.SetExternalTrigger(4104);
      }
      mEyeThreadClass.m_uEye.CaptureVideo(1);
    }




    /// <summary>
    /// Static and starting at 0, so the first click sets all three bits, giving 7; the state is
    /// shared by every instance.
    /// </summary>
    private static byte toggle_val;
    private void butToggleOutputs_Click(object sender, EventArgs e)
    {
      // Inverts the three low output bits on each click, 0 to 7 to 0, while the upper bits of
      // I2C_IO are kept.
      toggle_val = (byte)((~toggle_val) & 0x07);
      // 0xF8 clears the three low bits and keeps the flash bits set by cbxFlashDuration.
      Globals.I2C_IO &= 0xF8;
      Globals.I2C_IO |= toggle_val;
      mEyeThreadClass.send_I2C(Globals.PhysicalStripeHeight, Globals.I2C_IO);
    }

    private void tbxUSaturation_Click(object sender, EventArgs e)
    {
      Globals.USaturation = get_int_value_from_numerical_keyboard(Globals.USaturation);
      // Both channels are always sent together, so changing U resends the stored V value.
      int res = mEyeThreadClass.m_uEye.SetSaturation(Globals.USaturation, Globals.VSaturation);
      // On a failed saturation call the box shows "--" while the global still holds the new value.
      if (res == 0)
        tbxUSaturation.Text = Globals.USaturation.ToString();
      else
        tbxUSaturation.Text = "--";
    }

    private void tbxVSaturation_Click(object sender, EventArgs e)
    {
      Globals.VSaturation = get_int_value_from_numerical_keyboard(Globals.VSaturation);
      int res = mEyeThreadClass.m_uEye.SetSaturation(Globals.USaturation, Globals.VSaturation);
      if (res == 0)
        tbxVSaturation.Text = Globals.VSaturation.ToString();
      else
        tbxVSaturation.Text = "--";
    }

    private void cbxLeftRightMirror_CheckedChanged(object sender, EventArgs e)
    {
      // The global is toggled, not read from the box, so it stays right only while it starts in
      // step with the checkbox.
      Globals.bLeftRightMirror = !Globals.bLeftRightMirror;
      // After a mirror change the white-balance LUT is rebuilt with the new orientation flags.
      mEyeThreadClass.set_LeftRightMirror(Globals.bLeftRightMirror);
      ReCalculateWhtBalLUT();
    }

    private void cbxUpDownMirror_CheckedChanged(object sender, EventArgs e)
    {
      Globals.bUpDownMirror = !Globals.bUpDownMirror;
      mEyeThreadClass.set_UpDownMirror(Globals.bUpDownMirror);
      ReCalculateWhtBalLUT();
    }

    private void butShoot_Click(object sender, EventArgs e)
    {
      // Consumed by the next drawn frame; in mode 0 no frame is drawn, so the flag stays set.
      Globals.bShoot = true;
    }
  }
}
