/*
 * Holds process-wide state and drives discovery of I/O modules, either over a backplane or over a
 * serial port. Init must run first: it sets OSPlatform, and OSPlatform decides which port the
 * backplane methods use. A serial search needs OpenCom to succeed, which sets PortOpen, and
 * sOption to be assigned. SearchComport then probes every address, baud index, enabled protocol
 * and frame format. Every module that answers on either path goes through AddIOToSearchPort, which
 * queries it further, adds it to a client list and raises EventCenter.FindIO. StopSearch clears
 * SearchRun so the scan loop ends. The remaining methods are conversion helpers for hex text,
 * firmware revisions, bit arrays and address strings.
 */
using System;
using System.Reflection;
using System.Threading;

using LANNOTRA;

namespace LANNOTRA
{
		/// <summary>
		/// Utility package for User Process Logical Function
		/// This class is also a controller of Model.
		/// </summary>
		public static class Utility
		{
				#region Attribute
				private static CIO searchedIO=new CIO();
				public static string UseLanguage = string.Empty;//Language Variable
				public static short OSPlatform=0;				/* 0:WinCE1 1:Win32 2.Linux*/
				/// <summary>
				/// SearchComport sets this flag and checks it once per address. After StopSearch or
				/// CloseCom clears it, all the probes for the current address still finish before
				/// the loop exits.
				/// </summary>
				public static bool SearchRun = false;  				/*Stop Search when thread run Disable*/
				public static bool PortOpen = false; 				/*Comport Open Flag*/
				/// <summary>
				/// OpenCom stores its port here. StopSearch and CloseCom close whichever port was
				/// stored last.
				/// </summary>
				public static short ServicePort = 1;
				/// <summary>
				/// SearchComport reads this directly, so it must be assigned before a search
				/// starts.
				/// </summary>
				public static SearchComportOption sOption;
				#endregion
		
				#region methods
				/// <summary>
				/// Get Version Information from Assembly 
				/// </summary>
				public static string GetVersion()
				{
						// Reports the version of the assembly that contains this code, not that of
						// the entry program.
						Assembly executingAssembly = Assembly.GetExecutingAssembly();
						AssemblyName assemblyName = executingAssembly.GetName();
						
						return assemblyName.Version.ToString();
				}
				/// <summary>
				/// Startup IO and Plateform
				/// </summary>
				public static void Init()
				{
						// If platform detection throws, OSPlatform falls back to 1 and
						// initialisation continues.
						try
						{
								OSPlatform=(short)Platform.GetPlatForm();
						}
						catch(Exception e)
						{
								OSPlatform=1;
								Console.WriteLine("Exception to get platform ID "+e.Message);
						}
						// A failure in Document.Init is only logged, so Var.Init still runs.
						// Exceptions from Var.Init are not caught here and reach the caller.
						try
						{
								Document.Init();
						}
						catch(Exception e)
						{
								Console.WriteLine("Exception at Document Init "+e.Message);
						}
						Var.Init();
				}
				/// <summary>
				/// Load Plugin-DLL and Execute.
				/// </summary>
				/// <param name="path">directory path</param>
				/// <param name="io">Struct CIO, MUST HAVE MODULE ID</param>
				/// <param name="ifOffline"> Is Offline Mode or not </param>
				/// <returns>Is LoadIO Sucessfull</returns>
				public static bool LoadIO(string path, CIO io, bool ifOffline)
				{
						try
						{
								// The plugin type is found by its full name, moduleNameSpace + "."
								// + moduleClass. Assembly.CreateInstance returns null for an
								// unknown name, so the Execute call then throws. A type that does
								// not implement IPlugin fails the cast. Both failures, and any
								// exception thrown inside Execute, land in the catch block.
								Assembly asm = Assembly.LoadFrom(path);
								IPlugin plugin = (IPlugin)asm.CreateInstance(io.module.moduleNameSpace+"."+io.module.moduleClass);
								//Execute --- Method defination in IPlugin Interface
								plugin.Execute(io, ifOffline);			
								return true;
						}
						catch(Exception e)
						{
								// On any failure the module's port is closed, an event is raised,
								// and the method returns false.
								IOAPI.uart_Close(io.usePort);
								EventCenter.Raise(e.Message, "Load IO "+io.module.ID+" from "+path);
								return false;
						}
				}

				/// <summary>
				/// Open PC Backplane Communication Port (for ID-9024 & ID-7188XW)
				/// </summary>
				/// <param name="port">PC Com Port Number</param>
				public static bool OpenBackPlaneCom(ref short port)
				{
						// The port is rewritten through ref: NT maps to 0, Linux and Inform map to
						// 1, and any other platform keeps the caller's value. uart_Open returns 0
						// on success.
						if( Utility.OSPlatform==(short)(PlatVar.PlatformType.ePlatformNT))
								port=0;
						else if( Utility.OSPlatform==(short)(PlatVar.PlatformType.ePlatformLinux) || Utility.OSPlatform==(short)(PlatVar.PlatformType.eplatformInform))
								port=1;

						if( IOAPI.uart_Open(port) == 0)
						{
								return true;
						}
						else
						{
								EventCenter.Raise("Can not open Backplane Comport " + port.ToString(), "Exception at OpenBackPlaneCom");
								return false;
						}
				}
				/// <summary>
				/// Search Back Plane
				/// </summary> 
				/// <param name="slot">Slot Number</param>
				/// <param name="io">Struct CIO</param>
				public static string SearchBackPlane(short slot ,ref CIO io)
				{
						short result=0;
						string firmware;

						// This overload neither opens nor closes a port; it only selects the slot
						// and then queries it. It returns the module ID, or an empty string if the
						// query fails or the ID is too short.
						Platform.ChangeToSlot((byte)slot);

						result = Protocol.GetModuleName(slot, ref io);

						if(result == 0)
						{
								firmware = io.module.ID;
								// An ID needs at least four characters: "8017" is returned, while
								// "87" gives an empty string.
								if(firmware != string.Empty && firmware.Length >= 4)
								{
										return firmware;
								}
								else return string.Empty;
						}
						else return string.Empty;
				}
				/// <summary>
				/// Close PC Backplane Communication Port
				/// </summary>
				public static void CloseBackPlaneCom()
				{
						short port=0;
						// Uses the same platform mapping as OpenBackPlaneCom, but any other
						// platform closes port 0.
						if( Utility.OSPlatform==(short)(PlatVar.PlatformType.ePlatformNT))
								port=0;
						else if( Utility.OSPlatform==(short)(PlatVar.PlatformType.ePlatformLinux) || Utility.OSPlatform==(short)(PlatVar.PlatformType.eplatformInform))
								port=1;

						IOAPI.uart_Close(port);
				}
				/// <summary>
				/// Search Back Plane & Add IO to walker
				/// </summary>
				public static void SearchBackPlane()
				{
						short result=0;
						short port=0;
						CIO io;
						string firmware="";

						// Unlike the overload above, this method opens and closes the platform's
						// backplane port itself. If the open fails, it returns without scanning
						// and without raising an event.
						if( Utility.OSPlatform==(short)(PlatVar.PlatformType.ePlatformNT))
								port=0;
						else if( Utility.OSPlatform==(short)(PlatVar.PlatformType.ePlatformLinux) || Utility.OSPlatform==(short)(PlatVar.PlatformType.eplatformInform))
								port=1;
				
						if(IOAPI.uart_Open(port)==0)
						{
								// Scans slots 0 through 7. Each slot is selected before it is
								// queried, and a non-zero result means the slot is empty.
								for (byte i=0;i<8;i++)
								{
										Platform.ChangeToSlot(i);
					
										// Each slot gets a new CIO, because AddIOToSearchPort
										// keeps the object in a client list.
										io= new CIO();
										io.module.ID="";
										io.usePort=port;
					
										result = Protocol.GetModuleName(i, ref io);

										if(result == 0)
										{
												firmware = io.module.ID;
												if(firmware != string.Empty && firmware.Length >= 4)
												{
														Document.LoadModuleINI(firmware,ref io);
														AddIOToSearchPort(io);
												}
										}
										else
										{
												/*Empty Slot On Backplane*/
										}
								}
								// The port is closed only on the path where it was opened.
								IOAPI.uart_Close(port);
						}
				}
				/// <summary>
				/// Stop Main Search
				/// </summary>
				public static void StopSearch()
				{
						// Only the flag is cleared here. SearchComport notices the change at its
						// next address.
						IOAPI.uart_Close( ServicePort );
						SearchRun = false;
				}
				/// <summary>
				/// Close Search Comport
				/// </summary>
				public static void  CloseCom(int port)
				{
						SearchRun=false;
						IOAPI.uart_Close( ServicePort );
				}
				/// <summary>
				/// Open Search Comport 
				/// </summary>
				/// <param name="port">Comport number</param>
				public static bool OpenCom(int port)
				{
						// ServicePort is updated before the open attempt, so it changes even when
						// the open fails.
						ServicePort=(short)port;
						try
						{
								if( IOAPI.uart_Open(ServicePort)==0)
								{
										PortOpen=true;
										// After a successful open the method waits 100 ms before
										// returning.
										Thread.Sleep(100);
										return true;
								}
								else
								{
										PortOpen=false;
										return false;
								}
						}
						catch(Exception e)
						{
								// If uart_Open throws, PortOpen keeps its previous value and an
								// event is raised.
								EventCenter.Raise(e.Message, "Can not open Backplane Comport " + port.ToString());
								return false;
						}
				}

				/// <summary>
				/// Search Comport
				/// </summary>
				public static void SearchComport()
				{
						// SearchRun is set even when the port is not open. In that case nothing is
						// scanned and the flag is cleared again at the end.
						SearchRun = true;
						// The scan uses sOption.portNumber, not ServicePort.
						short port=sOption.portNumber;
						short result=0;
						string firmware=string.Empty;

						if(PortOpen)
						{
								// Empties the client list for interface type 0 on this port, so
								// results of an earlier search are dropped before new modules are
								// added.
								ClearIO(0, port );
						
								// An inverted range restarts from 0 and the change stays in
								// sOption. For example, start 200 and end 100 scans 0..100.
								if( sOption.startAddress > sOption.endAddress )
										sOption.startAddress=0;

								// Addresses form the outer loop and baud indexes the inner loop.
								// For each pair, the probes run in the order DCON without
								// checksum, DCON with checksum, Modbus RTU, then Modbus ASCII.
								for(short netAddress = sOption.startAddress ; netAddress <= sOption.endAddress; netAddress++)
								{
										if(!SearchRun)break;
										for(short baudcnt=0;baudcnt<sOption.baudrate.Count;baudcnt++)
										{								
												int baud=(int)sOption.baudrate[baudcnt];
												// The index is mapped to a real baud rate for the
												// UART. io.useBaudrate stores the index, not the
												// rate.
												int baudrate=Var.BaudRateSelection[baud];
				
												IOAPI.uart_ChangeBaudrate(port,baudrate);
						
												// Within each protocol group only the first enabled
												// format in the order N81, N82, Even, Odd is probed.
												// With useN81 and useEven both set, only 8N1 is
												// tried.
												if(sOption.useDCON)
												{
														// noChecksum and needChecksum are tested
														// independently. With both set, DCON is probed twice
														// per address and baud index: once without a
														// checksum and once with one.
														if(sOption.noChecksum)
														{
																if(sOption.useN81)
																{
																		CIO io= new CIO();
																		io.slotLocate=-1;
																		io.usePort=port;
																		io.netAddress=netAddress;
																		io.useTimeout =sOption.useTimeout;
																		io.useProtocol=(short)Protocol.ProtocolType.ePROTOCOL_TYPE_DCON;
																		io.useChecksum=(short)Protocol.CheckSumType.eNon_CHECK_SUM;
																		io.useBaudrate=baud;
																		io.useDataBit=8;
																		io.useParity=(byte)Protocol.ParityType.eNoneParity;
																		io.useStopBit=1;

																		// The port's frame format is switched to the io
																		// settings before the query, so the probe is sent in
																		// that format.
																		IOAPI.uart_ChangeFormat(port,(byte)io.useDataBit,(byte)io.useParity,(byte)io.useStopBit);

																		result = Protocol.GetModuleName( io, ref firmware );
											
																		// firmware is shared across all probes and filled
																		// through ref. A reply counts only when
																		// GetModuleName returns 0 and the ID has at least
																		// four characters, the same threshold the backplane
																		// search uses.
																		if(result==0 && firmware.Length>3)
																		{
																				io.module.ID=firmware;
																				AddIOToSearchPort(io);
																		}
																}
																else if(sOption.useN82)
																{
																		CIO io= new CIO();
																		io.slotLocate=-1;
																		io.usePort=port;
																		io.netAddress=netAddress;
																		io.useTimeout =sOption.useTimeout;
																		io.useProtocol=(short)Protocol.ProtocolType.ePROTOCOL_TYPE_DCON;
																		io.useChecksum=(short)Protocol.CheckSumType.eNon_CHECK_SUM;
																		io.useBaudrate=baud;
																		io.useDataBit=8;
																		io.useParity=(byte)Protocol.ParityType.eNoneParity;
																		io.useStopBit=2;

																		IOAPI.uart_ChangeFormat(port,(byte)io.useDataBit,(byte)io.useParity,(byte)io.useStopBit);

																		result = Protocol.GetModuleName( io, ref firmware );
											
																		if(result==0 && firmware.Length>3)
																		{
																				io.module.ID=firmware;
																				AddIOToSearchPort(io);
																		}
																}
																else if(sOption.useEven)
																{
																		CIO io= new CIO();
																		io.slotLocate=-1;
																		io.usePort=port;
																		io.netAddress=netAddress;
																		io.useTimeout =sOption.useTimeout;
																		io.useProtocol=(short)Protocol.ProtocolType.ePROTOCOL_TYPE_DCON;
																		io.useChecksum=(short)Protocol.CheckSumType.eNon_CHECK_SUM;
																		io.useBaudrate=baud;
																		io.useDataBit=8;
																		io.useParity=(byte)Protocol.ParityType.eEvenParity;
																		io.useStopBit=1;

																		IOAPI.uart_ChangeFormat(port,(byte)io.useDataBit,(byte)io.useParity,(byte)io.useStopBit);

																		result = Protocol.GetModuleName( io, ref firmware );
											
																		if(result==0 && firmware.Length>3)
																		{
																				io.module.ID=firmware;
																				AddIOToSearchPort(io);
																		}
																}
																else if(sOption.useOdd)
																{
																		CIO io= new CIO();
																		io.slotLocate=-1;
																		io.usePort=port;
																		io.netAddress=netAddress;
																		io.useTimeout =sOption.useTimeout;
																		io.useProtocol=(short)Protocol.ProtocolType.ePROTOCOL_TYPE_DCON;
																		io.useChecksum=(short)Protocol.CheckSumType.eNon_CHECK_SUM;
																		io.useBaudrate=baud;
																		io.useDataBit=8;
																		io.useParity=(byte)Protocol.ParityType.eOddParity;
																		io.useStopBit=1;

																		IOAPI.uart_ChangeFormat(port,(byte)io.useDataBit,(byte)io.useParity,(byte)io.useStopBit);

																		result = Protocol.GetModuleName( io, ref firmware );
											
																		if(result==0 && firmware.Length>3)
																		{
																				io.module.ID=firmware;
																				AddIOToSearchPort(io);
																		}
																}
														}
														// Runs the same four format branches as above, but
														// with the DCON checksum enabled.
														if(sOption.needChecksum)
														{
																if(sOption.useN81)
																{
																		CIO io= new CIO();
																		io.slotLocate=-1;
																		io.usePort=port;
																		io.netAddress=netAddress;
																		io.useTimeout =sOption.useTimeout;
																		io.useProtocol=(short)Protocol.ProtocolType.ePROTOCOL_TYPE_DCON;
																		io.useBaudrate=baud;
																		io.useDataBit=8;
																		io.useParity=(byte)Protocol.ParityType.eNoneParity;
																		io.useStopBit=1;
																		io.useChecksum=(short)Protocol.CheckSumType.eCHECK_SUM;

																		IOAPI.uart_ChangeFormat(port,(byte)io.useDataBit,(byte)io.useParity,(byte)io.useStopBit);
																		result = Protocol.GetModuleName( io, ref firmware );

																		if(result==0 && firmware.Length>3)
																		{
																				io.module.ID=firmware;
																				AddIOToSearchPort(io);
																		}
																}
																else if(sOption.useN82)
																{
																		CIO io= new CIO();
																		io.slotLocate=-1;
																		io.usePort=port;
																		io.netAddress=netAddress;
																		io.useTimeout =sOption.useTimeout;
																		io.useProtocol=(short)Protocol.ProtocolType.ePROTOCOL_TYPE_DCON;
																		io.useBaudrate=baud;
																		io.useDataBit=8;
																		io.useParity=(byte)Protocol.ParityType.eNoneParity;
																		io.useStopBit=2;
																		io.useChecksum=(short)Protocol.CheckSumType.eCHECK_SUM;

																		IOAPI.uart_ChangeFormat(port,(byte)io.useDataBit,(byte)io.useParity,(byte)io.useStopBit);
																		result = Protocol.GetModuleName( io, ref firmware );

																		if(result==0 && firmware.Length>3)
																		{
																				io.module.ID=firmware;
																				AddIOToSearchPort(io);
																		}
																}
																else if(sOption.useEven)
																{
																		CIO io= new CIO();
																		io.slotLocate=-1;
																		io.usePort=port;
																		io.netAddress=netAddress;
																		io.useTimeout =sOption.useTimeout;
																		io.useProtocol=(short)Protocol.ProtocolType.ePROTOCOL_TYPE_DCON;
																		io.useBaudrate=baud;
																		io.useDataBit=8;
																		io.useParity=(byte)Protocol.ParityType.eEvenParity;
																		io.useStopBit=1;
																		io.useChecksum=(short)Protocol.CheckSumType.eCHECK_SUM;

																		IOAPI.uart_ChangeFormat(port,(byte)io.useDataBit,(byte)io.useParity,(byte)io.useStopBit);
																		result = Protocol.GetModuleName( io, ref firmware );

																		if(result==0 && firmware.Length>3)
																		{
																				io.module.ID=firmware;
																				AddIOToSearchPort(io);
																		}
																}
																else if(sOption.useOdd)
																{
																		CIO io= new CIO();
																		io.slotLocate=-1;
																		io.usePort=port;
																		io.netAddress=netAddress;
																		io.useTimeout =sOption.useTimeout;
																		io.useProtocol=(short)Protocol.ProtocolType.ePROTOCOL_TYPE_DCON;
																		io.useBaudrate=baud;
																		io.useDataBit=8;
																		io.useParity=(byte)Protocol.ParityType.eOddParity;
																		io.useStopBit=1;
																		io.useChecksum=(short)Protocol.CheckSumType.eCHECK_SUM;

																		IOAPI.uart_ChangeFormat(port,(byte)io.useDataBit,(byte)io.useParity,(byte)io.useStopBit);
																		result = Protocol.GetModuleName( io, ref firmware );

																		if(result==0 && firmware.Length>3)
																		{
																				io.module.ID=firmware;
																				AddIOToSearchPort(io);
																		}
																}
														}
												}
												// Modbus RTU probes always use eNon_CHECK_SUM and
												// follow the same first-match format chain.
												if(sOption.useRTU)
												{
														if(sOption.useN81)
														{
																CIO io= new CIO();
																io.slotLocate=-1;
																io.usePort=port;
																io.netAddress=netAddress;
																io.useTimeout =sOption.useTimeout;
																io.useProtocol=(short)Protocol.ProtocolType.ePROTOCOL_TYPE_MODBUS_RTU;
																io.useBaudrate=baud;
																io.useDataBit=8;
																io.useParity=(byte)Protocol.ParityType.eNoneParity;
																io.useStopBit=1;
																io.useChecksum=(short)Protocol.CheckSumType.eNon_CHECK_SUM;

																IOAPI.uart_ChangeFormat(port,(byte)io.useDataBit,(byte)io.useParity,(byte)io.useStopBit);

																result = Protocol.GetModuleName( io, ref firmware );
						
																if(result==0 && firmware.Length>3)
																{
																		io.module.ID=firmware;
																		AddIOToSearchPort(io);
																}
														}
														else if(sOption.useN82)
														{
																CIO io= new CIO();
																io.slotLocate=-1;
																io.usePort=port;
																io.netAddress=netAddress;
																io.useTimeout =sOption.useTimeout;
																io.useProtocol=(short)Protocol.ProtocolType.ePROTOCOL_TYPE_MODBUS_RTU;
																io.useBaudrate=baud;
																io.useDataBit=8;
																io.useParity=(byte)Protocol.ParityType.eNoneParity;
																io.useChecksum=(short)Protocol.CheckSumType.eNon_CHECK_SUM;
																io.useStopBit=2;

																IOAPI.uart_ChangeFormat(port,(byte)io.useDataBit,(byte)io.useParity,(byte)io.useStopBit);

																result = Protocol.GetModuleName( io, ref firmware );

																if(result==0 && firmware.Length>3)
																{
																		io.module.ID=firmware;
																		AddIOToSearchPort(io);
																}
														}
														else if(sOption.useEven)
														{
																CIO io= new CIO();
																io.slotLocate=-1;
																io.usePort=port;
																io.netAddress=netAddress;
																io.useTimeout =sOption.useTimeout;
																io.useProtocol=(short)Protocol.ProtocolType.ePROTOCOL_TYPE_MODBUS_RTU;
																io.useBaudrate=baud;
																io.useDataBit=8;
																io.useChecksum=(short)Protocol.CheckSumType.eNon_CHECK_SUM;
																io.useParity=(byte)Protocol.ParityType.eEvenParity;
																io.useStopBit=1;

																IOAPI.uart_ChangeFormat(port,(byte)io.useDataBit,(byte)io.useParity,(byte)io.useStopBit);

																result = Protocol.GetModuleName( io, ref firmware );

																if(result==0 && firmware.Length>3)
																{
																		io.module.ID=firmware;
																		AddIOToSearchPort(io);
																}
														}
														else if(sOption.useOdd)
														{
																CIO io= new CIO();
																io.slotLocate=-1;
																io.usePort=port;
																io.netAddress=netAddress;
																io.useTimeout =sOption.useTimeout;
																io.useProtocol=(short)Protocol.ProtocolType.ePROTOCOL_TYPE_MODBUS_RTU;
																io.useBaudrate=baud;
																io.useDataBit=8;
																io.useChecksum=(short)Protocol.CheckSumType.eNon_CHECK_SUM;
																io.useParity=(byte)Protocol.ParityType.eOddParity;
																io.useStopBit=1;

																IOAPI.uart_ChangeFormat(port,(byte)io.useDataBit,(byte)io.useParity,(byte)io.useStopBit);

																result = Protocol.GetModuleName( io, ref firmware );

																if(result==0 && firmware.Length>3)
																{
																		io.module.ID=firmware;
																		AddIOToSearchPort(io);
																}
														}
												}
												// Modbus ASCII probes are built the same way as the
												// RTU probes, differing only in the protocol type.
												if(sOption.useASCII)
												{
														if(sOption.useN81)
														{
																CIO io= new CIO();
																io.slotLocate=-1;
																io.usePort=port;
																io.netAddress=netAddress;
																io.useTimeout =sOption.useTimeout;
																io.useProtocol=(short)Protocol.ProtocolType.ePROTOCOL_TYPE_MODBUS_ASCII;
																io.useBaudrate=baud;
																io.useDataBit=8;
																io.useParity=(byte)Protocol.ParityType.eNoneParity;
																io.useStopBit=1;
																io.useChecksum=(short)Protocol.CheckSumType.eNon_CHECK_SUM;

																IOAPI.uart_ChangeFormat(port,(byte)io.useDataBit,(byte)io.useParity,(byte)io.useStopBit);

																result = Protocol.GetModuleName( io, ref firmware );
						
																if(result==0 && firmware.Length>3)
																{
																		io.module.ID=firmware;
																		AddIOToSearchPort(io);
																}
														}
														else if(sOption.useN82)
														{
																CIO io= new CIO();
																io.slotLocate=-1;
																io.usePort=port;
																io.netAddress=netAddress;
																io.useTimeout =sOption.useTimeout;
																io.useProtocol=(short)Protocol.ProtocolType.ePROTOCOL_TYPE_MODBUS_ASCII;
																io.useBaudrate=baud;
																io.useDataBit=8;
																io.useParity=(byte)Protocol.ParityType.eNoneParity;
																io.useChecksum=(short)Protocol.CheckSumType.eNon_CHECK_SUM;
																io.useStopBit=2;

																IOAPI.uart_ChangeFormat(port,(byte)io.useDataBit,(byte)io.useParity,(byte)io.useStopBit);

																result = Protocol.GetModuleName( io, ref firmware );

																if(result==0 && firmware.Length>3)
																{
																		io.module.ID=firmware;
																		AddIOToSearchPort(io);
																}
														}
														else if(sOption.useEven)
														{
																CIO io= new CIO();
																io.slotLocate=-1;
																io.usePort=port;
																io.netAddress=netAddress;
																io.useTimeout =sOption.useTimeout;
																io.useProtocol=(short)Protocol.ProtocolType.ePROTOCOL_TYPE_MODBUS_ASCII;
																io.useBaudrate=baud;
																io.useDataBit=8;
																io.useParity=(byte)Protocol.ParityType.eEvenParity;
																io.useChecksum=(short)Protocol.CheckSumType.eNon_CHECK_SUM;
																io.useStopBit=1;

																IOAPI.uart_ChangeFormat(port,(byte)io.useDataBit,(byte)io.useParity,(byte)io.useStopBit);

																result = Protocol.GetModuleName( io, ref firmware );

																if(result==0 && firmware.Length>3)
																{
																		io.module.ID=firmware;
																		AddIOToSearchPort(io);
																}
														}
														else if(sOption.useOdd)
														{
																CIO io= new CIO();
																io.slotLocate=-1;
																io.usePort=port;
																io.netAddress=netAddress;
																io.useTimeout =sOption.useTimeout;
																io.useProtocol=(short)Protocol.ProtocolType.ePROTOCOL_TYPE_MODBUS_ASCII;
																io.useBaudrate=baud;
																io.useDataBit=8;
																io.useParity=(byte)Protocol.ParityType.eOddParity;
																io.useChecksum=(short)Protocol.CheckSumType.eNon_CHECK_SUM;
																io.useStopBit=1;

																IOAPI.uart_ChangeFormat(port,(byte)io.useDataBit,(byte)io.useParity,(byte)io.useStopBit);

																result = Protocol.GetModuleName( io, ref firmware );

																if(result==0 && firmware.Length>3)
																{
																		io.module.ID=firmware;
																		AddIOToSearchPort(io);
																}
														}
												}
										}
								}
						}
						// Cleared on every exit path, including a stop requested part-way through
						// the scan.
						SearchRun = false;
				}
				#endregion

				#region Private Methods
				/// <summary>
				/// Clear IO Register
				/// </summary>
				private static void ClearIO(short interfaceType, short portIndex)
				{
						// A port with no client is skipped silently.
						ClientInterface client = IOAPI.GetClient(interfaceType, portIndex);
						if(client != null) client.Clear();
				}
				/// <summary>
				/// Add Searched IO to Port
				/// </summary>
				/// <param name="io">IO Module</param>
				private static void AddIOToSearchPort(CIO io)
				{
						string firmware = string.Empty;
						byte dataBit=0;
						byte parity=0;
						short result=0;				
						// The firmware string is stored only when the query succeeds and returns
						// more than two characters. Otherwise module.Firmware is left as it was at
						// this point.
						if(Protocol.GetFirmware(io,ref firmware)==0)
						{
								if(firmware.Length>2)
										io.module.Firmware =firmware;
						}

						// The INI data is looked up by the module ID that the search already set
						// on io.
						Document.LoadModuleINI(io.module.ID,ref io);

						// IDs starting with "80" are marked Analog_Input and all others get -1.
						// Both callers pass IDs of at least four characters, so Substring(0,2) has
						// enough input.
						if(io.module.ID.Substring(0,2)=="80")
								//为解决I-8017的无限制IP问题，修改module属性
								io.module.moduleType=(int)Protocol.ModuleFamily.Analog_Input;
						else
								io.module.moduleType = -1;

						//get supported protocol from module
						if(io.useProtocol==(short)Protocol.ProtocolType.ePROTOCOL_TYPE_DCON)
						{
								// For DCON modules, the parity value returned by GetModuleProtocol
								// is used as the supported protocol. Any failure records
								// ePROTOCOL_TYPE_NONE.
								CmdDebug cmdDebug= new CmdDebug("GetModuleProtocol");
								result=Protocol.GetModuleProtocol( io, ref cmdDebug,ref dataBit, ref parity);

								if(result!=0)
										io.supportedProtocol=(short)Protocol.ProtocolType.ePROTOCOL_TYPE_NONE;
								else
										io.supportedProtocol=parity;
						}
						else
						{
								byte baud=0;
								byte check=0;
								CmdDebug cmdDebug= new CmdDebug("GetCommunicationPara");
								// For Modbus modules, the protocol is read from the communication
								// parameters instead.
								result=Protocol.GetCommunicationPara( io, ref cmdDebug, ref baud, ref check, ref dataBit, ref parity );

								if(result!=0)
										io.supportedProtocol=(short)Protocol.ProtocolType.ePROTOCOL_TYPE_NONE;
								else
								{
										// A parity value of 0 or 255 is recorded as DCON. Any
										// other value is stored unchanged as the protocol.
										if( parity==0 || parity==255)
												io.supportedProtocol=(short)Protocol.ProtocolType.ePROTOCOL_TYPE_DCON;
										else
												io.supportedProtocol=parity;
								}
						}
						// The client is chosen from the io itself. The module is added before
						// FindIO is raised, so listeners can already find it in the list.
						ClientInterface client  = IOAPI.GetClient(io);
						client.Add(io);
						EventCenter.FindIO(io);
				}

				#region Format Number to Hex
				/// <summary>
				/// Cnt 0 uses as few hex digits as needed, 1 to 8 pad to that minimum width, and
				/// any other Cnt returns an empty string. For example, Hex(10,4) gives "000A",
				/// Hex(0x12345,2) gives "12345", and Hex(-1,0) gives "FFFFFFFF".
				/// </summary>
				public static string Hex(int data, int Cnt)
				{
						string tmp = string.Empty;
				
						switch(Cnt)
						{
								case 0: tmp =string.Format("{0:X}", data);   break;
								case 1: tmp =string.Format("{0:X1}", data);  break;
								case 2: tmp =string.Format("{0:X2}", data);  break;
								case 3: tmp =string.Format("{0:X3}", data);  break;
								case 4: tmp =string.Format("{0:X4}", data);  break;
								case 5: tmp =string.Format("{0:X5}", data);  break;
								case 6: tmp =string.Format("{0:X6}", data);  break;
								case 7: tmp =string.Format("{0:X7}", data);  break;
								case 8: tmp =string.Format("{0:X8}", data);  break;
						}
						return tmp;
				}
				#endregion

				/// <summary>
				/// Convert Firmware to Revision (.V.VV => VVV => 5 Digits)
				/// </summary>
				/// <param name="firm">firmware.revision</param>
				/// <returns>5 digits revision</returns>
				public static int ToFirmware(string firm)
				{
						// Without a dot, the whole string is parsed as hex: "A1" becomes 161. With
						// a dot, a one-digit minor part is padded to two digits and the parts are
						// joined before parsing. So "1.5" becomes "105", which is 0x105 or 261,
						// and "2.10" becomes 0x210 or 528. Non-hex text throws FormatException.
						if ( firm.IndexOf(".") < 0 )
						{
								return Convert.ToInt32(firm, 16);
						}
						string str1 = firm.Substring(0, firm.IndexOf("."));					
						string str2 = firm.Substring(firm.IndexOf(".") + 1);
						if ( str2.Length == 1 )
								str2 = "0" + str2;
					
						return Convert.ToInt32(str1 + str2, 16);
				}

				/// <summary>
				/// Convert Data to Bits
				/// </summary>
				/// <param name="value">data</param>
				/// <param name="bitCnt">bit count</param>
				/// <returns>bits byte[]</returns>
				public static byte[] ToBitArray(uint value, int bitCnt)
				{
						// Always returns 32 entries, least significant bit first, and entries at
						// bitCnt or above stay 0. For example, value 5 with bitCnt 4 gives
						// 1,0,1,0,0,... bitCnt must be at most 32.
						byte[] arr = new byte[32];

						for (int i = 0; i < bitCnt; i++)
								arr[i] = ((byte) ((value >> i) & 1));

						return arr;
				}
				/// <summary>
				/// Convert Bits to Data
				/// </summary>
				/// <param name="bitArr">byte[] data</param>
				/// <param name="bitCnt">bits count</param>
				/// <returns>data</returns>
				public static uint BitToLong(byte[] bitArr, int bitCnt)
				{
						// Inverse of ToBitArray: each entry is shifted by its index and added. For
						// example, 1,0,1 with bitCnt 3 gives 5. Entries other than 0 or 1 carry
						// into higher bits.
						uint value = 0;

						for (int i = 0; i < bitCnt; i++)
								value += ((uint) bitArr[i] << i);

						return value;
				}

				/// <summary>
				/// Get Valid Address
				/// </summary>
				/// <param name="str">string</param>
				/// <returns>string byte</returns>
				public static string GetValidAddress(string str)
				{
						// Any character outside '0'..'9' yields "1", so "-5" and "1a" both give
						// "1". Digit strings above 255 are clamped to "255", so "300" gives "255".
						bool flag = true;

						foreach (char c in str)
						{
								if ((c < '0') || (c > '9'))
										flag = false;
						}

						if (!flag)
								return "1";

						if (Convert.ToInt32(str) > 255)
								return "255";

						// Re-parsing drops leading zeros, so "007" gives "7".
						return ((byte) (Convert.ToInt32(str) & 0xff)).ToString();
				}
				#endregion
		}
}
