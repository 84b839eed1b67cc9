using TubeContracts.Enums;

namespace TubeHardware
{
	/// <summary>
	/// Controller commands sent over the serial bus (I2C or UART, whichever the camera has) of one
	/// camera. The master stripe camera reaches the controller FPGA; the traversing camera reaches
	/// the IO expander that takes the 16-bit controller words.
	/// <para>Controller FPGA registers (8-bit addresses, device ControllerAddress):</para>
	/// <list type="bullet">
	/// <item>IORegister: the output and control bits (see the IO* constants), written whole;</item>
	/// <item>StripeHeightRegister: encoder pulses per stripe, 2 bytes high byte first;</item>
	/// <item>StrobedRegister_5M240: the light enable byte of the 5M240 firmware;</item>
	/// <item>StrobedRegister_5M570 + device: the flash byte of one light of the 5M570 firmware.</item>
	/// </list>
	/// <para>IO expander (device IOExpanderAddress, no register): a word is written high byte first,
	/// once with the clock bit set and once without; the falling clock edge latches it. The top bits
	/// of the word select its meaning (0x0000 distance between images, 0x2000 trigger offset,
	/// 0x4000 special modes), the low 13 bits hold the value.</para>
	/// </summary>
	public class I2C
	{
		public const byte ControllerAddress = 0x40;
		public const byte IOExpanderAddress = 0x42;
		public const int IORegister = 0x00;
		public const int StripeHeightRegister = 0x01;
		public const int StrobedRegister_5M240 = 0x02;
		public const int StrobedRegister_5M570 = 0x10;

		public const byte IOInspectionActive = 0x01;
		public const byte IODefect = 0x02;
		public const byte IOSlowDown = 0x04;
		public const byte IOFinalStop = 0x08;
		public const byte IOGlobalTriggerDisable = 0x10;
		public const byte IOEncoderReverse = 0x20;
		/// <summary>Two bits (6 and 7) holding the 5M240 flash duration index 0..3.</summary>
		public const int IOFlashDurationShift = 6;

		/// <summary>
		/// Where the controller's registers start on the stripe camera's bus, from the system
		/// settings: added to each controller register address (0: they start at 0).
		/// </summary>
		public static int RegisterAddressForI2COnStripeCamera;

		private const ushort ClockSignal = 0x8000;
		private const ushort WordValueMask = 0x1FFF;

		private readonly nqEye camera;
		private readonly object ioLock = new object();
		private byte io;

		public I2C(nqEye aCamera)
		{
			camera = aCamera;
		}

		/// <summary>
		/// The IO byte as last set; RefreshIO sends it again.
		/// </summary>
		public byte IO
		{
			get { return io; }
		}

		public int RefreshIO(bool writeDontWait)
		{
			lock (ioLock)
			{
				return Write(ControllerAddress, IORegister, !writeDontWait, io);
			}
		}

		public int SetInspectionActiveIO(bool writeDontWait) { return ChangeIO(IOInspectionActive, true, writeDontWait); }
		public int ResetInspectionActiveIO(bool writeDontWait) { return ChangeIO(IOInspectionActive, false, writeDontWait); }
		public int SetDefectIO(bool writeDontWait) { return ChangeIO(IODefect, true, writeDontWait); }
		public int ResetDefectIO(bool writeDontWait) { return ChangeIO(IODefect, false, writeDontWait); }
		public int SetSlowDownIO(bool writeDontWait) { return ChangeIO(IOSlowDown, true, writeDontWait); }
		public int ResetSlowDownIO(bool writeDontWait) { return ChangeIO(IOSlowDown, false, writeDontWait); }
		public int SetFinalStopIO(bool writeDontWait) { return ChangeIO(IOFinalStop, true, writeDontWait); }
		public int ResetFinalStopIO(bool writeDontWait) { return ChangeIO(IOFinalStop, false, writeDontWait); }

		/// <summary>
		/// Stops the controller from triggering the cameras; written and confirmed.
		/// </summary>
		public int SetGlobalTriggerDisableIO() { return ChangeIO(IOGlobalTriggerDisable, true, false); }
		public int ResetGlobalTriggerDisableIO() { return ChangeIO(IOGlobalTriggerDisable, false, false); }

		public int SelectEncoderDirection(bool aSetEncoderReverse)
		{
			return ChangeIO(IOEncoderReverse, aSetEncoderReverse, false);
		}

		/// <summary>
		/// 5M240 firmware: one of four flash durations, by index.
		/// </summary>
		public int SelectFlashDuration_5M240(int anIndex)
		{
			lock (ioLock)
			{
				io = (byte)((io & ~(3 << IOFlashDurationShift)) | ((anIndex & 3) << IOFlashDurationShift));
				return Write(ControllerAddress, IORegister, true, io);
			}
		}

		public int SendPhysicalStripeHeight(int aEncoderStripeHeight_pulses)
		{
			return Write(ControllerAddress, StripeHeightRegister, true, (byte)(aEncoderStripeHeight_pulses >> 8), (byte)aEncoderStripeHeight_pulses);
		}

		public int RefreshIOSpecialStrobed_5M240(byte iocontrol1)
		{
			return Write(ControllerAddress, StrobedRegister_5M240, true, iocontrol1);
		}

		public int RefreshIOSpecialStrobed_5M570(IlluminationDevice device, byte iocontrol1)
		{
			return Write(ControllerAddress, StrobedRegister_5M570 + (int)device, true, iocontrol1);
		}

		/// <summary>
		/// Sends the word with the clock bit set, then without it, so the expander latches it.
		/// Returns the first non-zero return code, or 0.
		/// </summary>
		public int SendIOExpanderOfCamera4InstructionWithClockSignal(ushort aInstruction, ushort aValue)
		{
			ushort word = (ushort)(aInstruction | (aValue & WordValueMask));
			ushort clocked = (ushort)(word | ClockSignal);
			int returnCode = camera.WriteOverSerialBus(nqEye.SerialPortType.sptAuto, IOExpanderAddress, 0x2000_0000, true, new byte[] { (byte)(clocked >> 8), (byte)clocked });
			if (returnCode != 0)
			{
				return returnCode;
			}
			return camera.WriteOverSerialBus(nqEye.SerialPortType.sptAuto, IOExpanderAddress, 0x2000_0000, true, new byte[] { (byte)(word >> 8), (byte)word });
		}

		/// <summary>
		/// The controller's state after start: all outputs off, trigger enabled, the encoder
		/// direction and (5M240 firmware only) the flash duration.
		/// </summary>
		public int SendMasterInitialI2CInstructions(int flashDuration_index, bool aReverseEncoder, bool isFpgaType5M570)
		{
			lock (ioLock)
			{
				io = aReverseEncoder ? IOEncoderReverse : (byte)0;
				if (!isFpgaType5M570)
				{
					io |= (byte)((flashDuration_index & 3) << IOFlashDurationShift);
				}
				return Write(ControllerAddress, IORegister, true, io);
			}
		}

		private int ChangeIO(byte bits, bool set, bool writeDontWait)
		{
			lock (ioLock)
			{
				io = set ? (byte)(io | bits) : (byte)(io & ~bits);
				return Write(ControllerAddress, IORegister, !writeDontWait, io);
			}
		}

		private int Write(byte device, int register, bool waitForAcknowledge, params byte[] data)
		{
			if (device == ControllerAddress)
			{
				register += RegisterAddressForI2COnStripeCamera;
			}
			return camera.WriteOverSerialBus(nqEye.SerialPortType.sptAuto, device, register, waitForAcknowledge, data);
		}
	}
}
