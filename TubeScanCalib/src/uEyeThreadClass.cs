using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Native;
using TubeBase;
using Utilities;

namespace TubeScanCalib
{
  /// <summary>
  /// Capture thread of the calibration program: opens the camera, copies each frame into the next
  /// striped buffer (white-balanced when Globals.bWhiteBalance) and posts WM_NEW_FRAME with the
  /// buffer index to the form. The set_* methods change the camera from the UI thread.
  /// </summary>
  public class uEyeThreadClass
  {
    public uEye m_uEye = new uEye();

    private volatile bool mStopRequested = false;
    private volatile int mAoiWidth = Globals.StripeWidth;
    private volatile int mAoiHeight = Globals.SensorHeight;

    private const uint WaitForNextImageTimeout_ms = 200;
    // Controller board on the camera's I2C bus, with the register map TubeHardware's I2C uses.
    private const int I2CControllerAddress = 0x40;
    private const int I2CIORegister = 0x00;             // output and flash-duration bits
    private const int I2CStripeHeightRegister = 0x01;   // 2 bytes, high byte first

    /// <summary>
    /// WndProc of the form, reached from the UI thread (BeginInvoke) since no Win32 PostMessage
    /// reaches a WinForms window here.
    /// </summary>
    private static readonly MethodInfo formWndProc = typeof(Control).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(Message).MakeByRefType() }, null);

    public void ThreadSignalFunction(IntPtr imageBuffer, TubeScanMain form, IntPtr hWnd)
    {
      int memId = 0;
      m_uEye.InitCamera(0, 0);
      m_uEye.LoadParameters(Globals.CameraFileName);
      m_uEye.AllocImageMem(Globals.StripeWidth, Globals.SensorHeight, 32, ref imageBuffer, ref memId);
      m_uEye.AddToSequence(imageBuffer, memId);
      m_uEye.InitImageQueue(0);
      Globals.CameraInitializedOK = m_uEye.IsOpen();
      form.BeginInvoke(new MethodInvoker(form.threadUpdateInfos));

      int bufferIndex = 0;
      long frameNo = 0;
      while (!mStopRequested)
      {
        IntPtr pFrame = IntPtr.Zero;
        int frameId = 0;
        if (m_uEye.WaitForNextImage(WaitForNextImageTimeout_ms, ref pFrame, ref frameId) != uEye.IS_SUCCESS)
          continue;

        int width = mAoiWidth, height = mAoiHeight;
        ExclusiveNativeBuffer buffer = Globals.StripedBitmapBuffer[bufferIndex];
        // A buffer the form is still drawing is skipped with this frame.
        if (!buffer.IsLocked)
        {
          if (Globals.bWhiteBalance)
            nqImaging.CopyStripeWithWhiteBallance(buffer, Globals.WhiteBalBuffer, Globals.StripeWidth, 0, Globals.SensorHeight, height, Globals.StripeOffset, 0, height, pFrame);
          else
            nqImaging.CopyStripe(buffer, Globals.StripeWidth, 0, 0, height, pFrame);
          buffer.ColumnsInUse = width;
          buffer.RowsInUse = height;
          buffer.PosIndex = ++frameNo;
          PostNewFrame(form, hWnd, bufferIndex);
          bufferIndex = (bufferIndex + 1) % Globals.NoOfStripedBitmapBuffers;
        }
        m_uEye.UnlockSeqBuf(frameId, pFrame);
      }

      m_uEye.StopLiveVideo(0);
      m_uEye.ExitImageQueue();
      m_uEye.ExitCamera();
      Globals.CameraInitializedOK = false;
    }

    private static void PostNewFrame(TubeScanMain form, IntPtr hWnd, int bufferIndex)
    {
      form.BeginInvoke(new MethodInvoker(() =>
      {
        Message m = Message.Create(hWnd, User32.WM_NEW_FRAME, new IntPtr(bufferIndex), IntPtr.Zero);
        formWndProc.Invoke(form, new object[] { m });
      }));
    }

    public void RequestStop()
    {
      mStopRequested = true;
    }

    /// <summary>Returns the camera's code: non-zero means the AOI was not set.</summary>
    public int set_stripeAOI(int width, int height, int x, int y)
    {
      uEye.IS_RECT rect = new uEye.IS_RECT { s32X = x, s32Y = y, s32Width = width, s32Height = height };
      int size = Marshal.SizeOf(rect);
      IntPtr pParam = Marshal.AllocHGlobal(size);
      Marshal.StructureToPtr(rect, pParam, false);
      int ret = m_uEye.AOI(uEye.IS_AOI_IMAGE_SET_AOI, pParam, (uint)size);
      Marshal.FreeHGlobal(pParam);
      if (ret == uEye.IS_SUCCESS)
      {
        mAoiWidth = width;
        mAoiHeight = height;
      }
      return ret;
    }

    public int set_TriggerDelay(int ns)
    {
      return m_uEye.SetTriggerDelay(ns / 1000);
    }

    /// <summary>-1 (uEye.IS_IGNORE_PARAMETER) leaves that gain as it is.</summary>
    public int set_HardwareGain(int master, int r, int g, int b)
    {
      return m_uEye.SetHardwareGain(master, r, g, b);
    }

    public int send_I2C(byte physicalStripeHeight, byte io)
    {
      int ret = m_uEye.WriteI2C(I2CControllerAddress, I2CStripeHeightRegister, new byte[] { 0, physicalStripeHeight }, 2);
      return ret != uEye.IS_SUCCESS ? ret : m_uEye.WriteI2C(I2CControllerAddress, I2CIORegister, new byte[] { io }, 1);
    }

    public int set_LeftRightMirror(bool activate)
    {
      return m_uEye.SetRopEffect(uEye.IS_SET_ROP_MIRROR_LEFTRIGHT, activate ? 1 : 0, 0);
    }

    public int set_UpDownMirror(bool activate)
    {
      return m_uEye.SetRopEffect(uEye.IS_SET_ROP_MIRROR_UPDOWN, activate ? 1 : 0, 0);
    }
  }
}
