/*
 * Holds the settings for a serial-port module search, with the constructor filling in defaults.
 * Utility.SearchComport reads them through Utility.sOption, walking addresses, baud indexes,
 * protocols and frame formats according to these flags.
 */
using System;
using System.Collections;

namespace LANNOTRA
{
		/// <summary>
		/// LANNOTRA Comport Searching Screen. 
		/// For Saving Comport Searching Parameter from User Screen.
		/// </summary>
		public class SearchComportOption
		{
				#region Attribute
				public short portNumber;// Comport Number
				public short startAddress;
				public short endAddress;
				public short useTimeout;
				public bool noChecksum;
				public bool needChecksum;
				public bool useDCON;
				public bool useRTU;
				public bool useASCII;
				public bool useN81;
				public bool useN82;
				public bool useEven;
				public bool useOdd;
				public bool needRTSToggle;
				public bool needSetRTS;
				/// <summary>
				/// The entries are indexes into Var.BaudRateSelection, not baud rates.
				/// SearchComport casts each entry to int, so every entry must be a boxed int.
				/// </summary>
				public ArrayList baudrate = new ArrayList();
				#endregion

				#region Constructor
				/// <summary>
				/// Constructor
				/// </summary>
				public SearchComportOption()
				{
						this.portNumber=1;
						this.startAddress=0;
						// The search runs inclusively from startAddress to endAddress, so the
						// default 0..255 probes 256 addresses.
						this.endAddress=255;
						this.useTimeout=300;
						this.noChecksum=true;
						this.needChecksum=false;
						this.useDCON=true;
						this.useRTU=false;
						this.useASCII=false;
						this.useN81=true;
						this.useN82=false;
						this.useEven=false;
						this.useOdd=false;
						this.needRTSToggle=false;
						this.needSetRTS=false;
						this.baudrate.Add(10);
						this.baudrate.Add(6);
				}
				#endregion
		}
}
