/*
 * Drives the DAC wrapper from the console. It prints each card that GetDeviceInfos reports,
 * selects one by serial and can change its AD sample rate. It then sizes every AD ringbuffer,
 * pushes the parameters to the card and runs AD acquisition for about 200 ms. Last, it prints what
 * reached each channel, then starts and stops the CT, DA and PWM outputs.
 */
using System;
using System.Linq;
using System.Threading;

namespace PELNEVEL.Example
{
    // Usage: PELNEVEL.Example SERIAL [SAMPLERATE], with the cards in MAI_DEVICES (see README.md).
    public class Program
    {
        public static void Main(String[] args)
        {
            DAC dac = new DAC();
            foreach (DACDevice card in dac.GetDeviceInfos())
            {
                Console.WriteLine("Card " + card.SerialNumber + ": AD " + card.ADChannelsCount + ", CT " + card.CTChannelsCount + ", DA " + card.DAChannelsCount);
            }

            // With no serial argument the empty string goes to ADCSelect; a null result is
            // replaced by a bare DACDevice so the prints below have an object to read.
            String serial = args.Length > 0 ? args[0] : String.Empty;
            DACDevice device = dac.ADCSelect(serial) ?? new DACDevice();
            if (args.Length > 1)
            {
                // The number is cast to ADCSR without range checks, so the argument must be the
                // enum's numeric value; a non-numeric argument throws in Int32.Parse.
                device.ADCSampleRateSet((DACDevice.ADCSR)Int32.Parse(args[1]));
            }
            Console.WriteLine("ADCSelect(" + serial + "): card " + device.SerialNumber + ", " + device.ADChannels.Count + " AD channels, sample rate " + device.ADCSampleRate);
            device.ADChannels.ForEach(c => c.SetRingbuffer(device.BufferSize));
            Console.WriteLine("DACDeviceParameterSet: " + dac.DACDeviceParameterSet());

            // ADCStartStop toggles: with a card selected the first call starts and gives True, the
            // second stops and gives False, as DACTests asserts.
            Console.WriteLine("ADCStartStop: " + dac.ADCStartStop());
            Thread.Sleep(200);
            Console.WriteLine("ADCStartStop: " + dac.ADCStartStop());
            for (int i = 0; i < device.ADChannels.Count; i++)
            {
                Ringbuffer<double> data = device.ADChannels[i].Data;
                // Take(5) shows the first five slots of the backing array rather than the newest
                // samples; HeadPointer shows how far writing got.
                Console.WriteLine("AD " + i + ": head " + data.HeadPointer() + ", samples " + String.Join(" ", data._buffer.Take(5).Select(v => v.ToString("F3"))));
            }

            // Both calls run left to right inside one expression, so each line prints the start
            // result first and then the stop result.
            Console.WriteLine("CTStartStop: " + dac.CTStartStop() + ", " + dac.CTStartStop());
            Console.WriteLine("DAStartStop: " + dac.DAStartStop() + ", " + dac.DAStartStop());
            Console.WriteLine("PWMStartStop: " + dac.PWMStartStop() + ", " + dac.PWMStartStop());
        }
    }
}
