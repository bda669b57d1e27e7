/*
 * Drives a Goldammer MAI measurement card. It lists the connected cards as DACDevice summaries,
 * selects one by serial number, writes the settings held in a DACDevice onto that card, and copies
 * each notified block of AD samples into the per-channel ring buffers of that same DACDevice. The
 * calls must come in order: GetDeviceInfos fills deviceList, ADCSelect searches it and sets
 * mAIDevice and device, DACDeviceParameterSet reads device and attaches the sample handler, and
 * the start/stop methods then switch measurement or output on and off.
 */
using System;

namespace PELNEVEL
{
    public class DAC
    {
        /// <summary>
        /// Holds the DACDevice built last. After ADCSelect it is the selected card's configuration,
        /// which DACDeviceParameterSet reads and the sample handler fills. DACDeviceInfosGet also
        /// reassigns it, so listing devices after ADCSelect replaces it with the last listed
        /// summary.
        /// </summary>
        private DACDevice device;
        /// <summary>
        /// Stays null until ADCSelect finds a matching serial number; while it is null, every
        /// start/stop method returns false without touching the card.
        /// </summary>
        private Goldammer.MAIDevice mAIDevice = null;
        private System.Collections.Generic.List<Goldammer.MAIDevice> deviceList = null;
        private System.Collections.Generic.List<DACDevice> dACDeviceList = null;
        /// <summary>
        /// Each flag records the last state commanded through this class, not a state read back
        /// from the card.
        /// </summary>
        private bool _ADCStartStop = false;
        private bool _CTStartStop = false;
        private bool _DAStartStop = false;
        private bool _PWMStartStop = false;
        private int deviceNR = -1;

        #region Geraete infos

        public System.Collections.Generic.List<DACDevice> GetDeviceInfos()
        {
            dACDeviceList = new System.Collections.Generic.List<DACDevice>();
            this.DACDeviceInfosGet();
            return dACDeviceList;
        }

        /// <summary>
        /// Adds to dACDeviceList without creating it, so it relies on GetDeviceInfos having set the
        /// list. Only the serial number and the three channel counts are copied; the channel lists
        /// stay empty.
        /// </summary>
        public void DACDeviceInfosGet()
        {
            deviceList = Goldammer.MAI.GetDeviceList();
            foreach (var tmpDev in deviceList)
            {
                device = new DACDevice();
                device.SerialNumber = tmpDev.Info.SerialNumber;
                device.ADChannelsCount = tmpDev.Info.ADChannels;
                device.CTChannelsCount = tmpDev.Info.CTChannels;
                device.DAChannelsCount = tmpDev.Info.DAChannels;
                dACDeviceList.Add(device);
            }
        }

        #endregion

        #region Device Funktionen

        /// <summary>
        /// Takes the first card in deviceList whose serial number matches, e.g. a match at position
        /// 2 gives deviceNR 2. On no match, mAIDevice keeps its previous card and the previous
        /// device object is returned unchanged.
        /// </summary>
        public DACDevice ADCSelect(string serialNR)
        {
            deviceNR = -1;
            int index = 0;
            foreach (var tmpDev in deviceList)
            {
                if (tmpDev.Info.SerialNumber == serialNR)
                {
                    deviceNR = index;
                    break;
                }
                index++;
            }

            if (deviceNR >= 0)
            {
                mAIDevice = deviceList[deviceNR];
                if (mAIDevice != null)
                {
                    device = new DACDevice();
                    device.SerialNumber = mAIDevice.Info.SerialNumber;
                    device.DeviceTyp = mAIDevice.DeviceType.ToString();
                    device.CardSeller = mAIDevice.Info.CardSeller;
                    device.CustomerName = mAIDevice.Info.CustomerName;
                    device.ADCSampleRate = mAIDevice.ADChannels.GetSampleRate();
                    device.ADChannelsCount = mAIDevice.Info.ADChannels;
                    if (device.ADChannels.Count != 0) device.ADChannels.Clear();
                    // One default channel object is created per channel the card reports; their
                    // Data ring buffers are not created here, so SetRingbuffer must be called on
                    // each before samples arrive.
                    for (int i = 0; i < device.ADChannelsCount; i++)
                    {
                        device.ADChannels.Add(new ADCChannelC());
                    }
                    device.CTChannelsCount = mAIDevice.Info.CTChannels;
                    if (device.CTChannels.Count != 0) device.CTChannels.Clear();
                    for (int i = 0; i < device.CTChannelsCount; i++)
                    {
                        device.CTChannels.Add(new CTChannelC());
                    }
                    device.DAChannelsCount = mAIDevice.Info.DAChannels;
                    if (device.DAChannels.Count != 0) device.DAChannels.Clear();
                    for (int i = 0; i < device.DAChannelsCount; i++)
                    {
                        device.DAChannels.Add(new DACChannelC());
                    }
                }
            }
            return device;
        }

		/// <summary>
		/// Removing the handler first and adding it back at the end keeps it attached exactly once,
		/// however often this runs. Any exception returns false and can leave the card partly
		/// configured with the handler detached.
		/// </summary>
		public bool DACDeviceParameterSet()
		{
            try
            {
                mAIDevice.ADChannels.ProcessDataBuffers -= this.ADChannels_ProcessDataBuffers;
                mAIDevice.ClearAllChannelLists();
                mAIDevice.ADChannels.SetSampleRate(device.ADCSampleRate);
                mAIDevice.ADChannels.SetMeasurementBufferNotificationLevel(device.ADUpdateCount);

                for (int i = 0; i < device.ADChannelsCount; i++)
                {
                    try
                    {
                        // Index i addresses both the card's channel and the matching ADCChannelC,
                        // so device.ADChannels needs at least ADChannelsCount entries, as
                        // ADCSelect provides.
                        mAIDevice.ADChannels[i].CreateMeasurementChannel(Goldammer.OversamplingMode.OSR1, Goldammer.GainFactor.GF_1, true);
                        mAIDevice.ADChannels[i].SetAudioHighPassFilter(device.ADChannels[i].HighPass);
                        // IEPEOnOff selects the mode from 0 to 3; any other value leaves the
                        // channel's IEPE mode as the card had it.
                        switch (device.ADChannels[i].IEPEOnOff)
                        {
                            case 0:
                                mAIDevice.ADChannels[i].SetIEPEMode(Goldammer.IEPEMode.IEPE_OFF, device.ADChannels[i].OneV);
                                break;
							case 1:
								mAIDevice.ADChannels[i].SetIEPEMode(Goldammer.IEPEMode.IEPE_ON, device.ADChannels[i].OneV);
								break;
							case 2:
								mAIDevice.ADChannels[i].SetIEPEMode(Goldammer.IEPEMode.IEPE_OFF_AC, device.ADChannels[i].OneV);
								break;
                            case 3:
                                mAIDevice.ADChannels[i].SetIEPEMode(Goldammer.IEPEMode.IEPE_ON_AC, device.ADChannels[i].OneV);
                                break;
                        }
                    }
                    catch (System.Exception)
                    {
                        return false;
                    }
                }
                mAIDevice.SetStreamingMode(false);
				mAIDevice.ConfigMeasure();
				mAIDevice.ADChannels.ProcessDataBuffers += this.ADChannels_ProcessDataBuffers;
                mAIDevice.ADChannels.StartNotificationThread();
				return true;
			}
            catch (System.Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Runs on each buffer notification: it sizes one array to the number of ready values and,
        /// for each measurement channel u, reads into it and enqueues it into device.ADChannels[u].
        /// Reusing the array works because Enqueue copies the values into its own storage. Any
        /// exception, such as a missing ring buffer or a block larger than its capacity, is
        /// discarded, and the remaining channels of that block are skipped.
        /// </summary>
        private void ADChannels_ProcessDataBuffers(object obj, System.EventArgs args)
        {
            if (mAIDevice == null) return;

            try
            {
                UInt32 nrOfBuffer = mAIDevice.ADChannels.GetNumberOfValues();
                int[] dummy = null;
                double[] daten = new double[nrOfBuffer];

                for (UInt32 u = 0; u < mAIDevice.ADChannels.MeasurementChannelsCount; u++)
                {
                    // Zeroing first means a read that fills fewer values leaves zeros, not the
                    // previous channel's samples, in the rest of the array.
                    Array.Clear(daten, 0, daten.Length);
                    mAIDevice.ADChannels.GetMeasurementChannel(u).ReadData(ref dummy, ref daten, ref nrOfBuffer, false);
                    device.ADChannels[(int)u].Data.Enqueue(daten);
                }
            }
            catch (Exception)
            {
            }
        }

        #endregion

        #region ADC

        /// <summary>
        /// Toggles AD measurement and returns the new state, where true means started. If the card
        /// call throws, the flag is left unchanged and the exception reaches the caller.
        /// </summary>
        public bool ADCStartStop()
		{
			if (mAIDevice == null) return false;
			if (_ADCStartStop == true)
			{
				mAIDevice.ADChannels.StopMeasurement();
				_ADCStartStop = false;
			}
			else
			{
				mAIDevice.ADChannels.StartMeasurement();
				_ADCStartStop = true;
            }
			return _ADCStartStop;
        }

        #endregion

        #region CT

        /// <summary>
        /// Same toggle as ADCStartStop, applied to the counter channels.
        /// </summary>
        public bool CTStartStop()
        {
            if (mAIDevice == null) return false;
            if (_CTStartStop == true)
            {
                mAIDevice.CTChannels.StopMeasurement();
                _CTStartStop = false;
            }
            else
            {
                mAIDevice.CTChannels.StartMeasurement();
                _CTStartStop = true;
            }
            return _CTStartStop;
        }

        #endregion

        #region DAC

        /// <summary>
        /// Same toggle for analog output; true after the call means output was started.
        /// </summary>
        public bool DAStartStop()
        {
            if (mAIDevice == null) return false;
			if (_DAStartStop == true)
			{
				mAIDevice.DAChannels.StopOutput();
				_DAStartStop = false;
			}
			else
			{
				mAIDevice.DAChannels.StartOutput();
				_DAStartStop = true;
			}
			return _DAStartStop;
		}

		#endregion

		#region PWM

		/// <summary>
		/// Same toggle for the PWM outputs.
		/// </summary>
		public bool PWMStartStop()
		{
			if (mAIDevice == null)
                return false;

            if (_PWMStartStop == true)
            {
                mAIDevice.PWMChannels.StopOutput();
                _PWMStartStop = false;
            }
            else
            {
                mAIDevice.PWMChannels.StartOutput();
                _PWMStartStop = true;
            }
            return _PWMStartStop;
        }
        #endregion
    }
}
