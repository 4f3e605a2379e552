/*
 * Simulates a plate reader that takes text commands and answers with newline-terminated text lines
 * through the NewResponse event. SendCommand appends commands to a queue under a mutex. A
 * background thread wakes about every 10 ms, advances a tick counter and runs every queued command
 * in ExecuteMainLoop. For each command it echoes the upper-cased name, then any result lines, then
 * an "END code" line. Filter definitions live in _filters: they are loaded from an ini file (or an
 * embedded default) at Start and written back when a DEF or PUT has changed them. Abort skips the
 * queue and answers at once on the caller's thread, and Start must run before Stop because Start
 * creates the thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using Brimerel.MIP.Platform.Common;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Reader.MultiskanFC.Simulator.Properties;
using Brimerel.MIP.Reader.Simulator;
using Brimerel.MIP.Reader.Simulator.Interfaces;
using Brimerel.MIP.Reader.Simulator.Support;

namespace Brimerel.MIP.Reader.MultiskanFC.Simulator
{
	public class MultiskanFCSimulator : ISimulator, ISimulatorController
	{
		/// <summary>
		/// Upper bound for generated results; NextDouble lies in [0, 1), so random values lie in
		/// [0, 3.9999).
		/// </summary>
		private const double MaxGeneratedAbsValue = 3.9999;
		private static readonly string DefaultConfigurationFileName = "MultiskanFCSimulator.ini";
		private static readonly string DefaultInstrumentName = "Multiskan&FC";
		private static readonly string ConfigurationFileFolderPathPropertyName = "ConfigurationFileFolderPath";
		private static readonly string ConfigurationFileNamePropertyName = "ConfigurationFileName";
		/// <summary>
		/// Free-form property bag filled by SetProperty; only the configuration folder and file
		/// name entries are read here.
		/// </summary>
		private readonly ConcurrentDictionary<string, string> _properties = new ConcurrentDictionary<string, string>();
		/// <summary>
		/// Keyed by filter position; mirrors the lines of the [Filters] section in the
		/// configuration file.
		/// </summary>
		private readonly ConcurrentDictionary<int, SimulatorFilter> _filters = new ConcurrentDictionary<int, SimulatorFilter>();
		private readonly Random _rand = new Random();
		/// <summary>
		/// Pending commands, guarded by _mutex; the ticker always takes the front entry first.
		/// </summary>
		private readonly List<string> _commands = new List<string>();
		/// <summary>
		/// The ticker holds this for a whole batch of commands, including long MEA, SCA and SHA
		/// sleeps, so SendCommand blocks until the batch ends.
		/// </summary>
		private readonly Mutex _mutex = new Mutex();
		/// <summary>
		/// Six wait timers armed by WAI, each holding the absolute tick at which it expires; index
		/// is timer number minus one, and an unarmed timer is 0.
		/// </summary>
		private readonly int[] _timers = new int[6];
		private Thread _simuthread;
		private IResultProvider _resultProvider;
		private bool _changed;
		/// <summary>
		/// Ticks between unsolicited TEM lines; 0 turns the report off. _curteminterval counts the
		/// ticks since the last report.
		/// </summary>
		private int _temreportinterval;
		private int _curteminterval;
		/// <summary>
		/// Tick counter: one per loop pass, plus the simulated durations that MEA, SCA and SHA add
		/// directly.
		/// </summary>
		private volatile int _timer;
		/// <summary>
		/// Set by an abort to cut short kinetic and SHA waits; cleared after each measurement
		/// iteration.
		/// </summary>
		private bool _endtimer;
		private int _kineticInterval;
		private MeasurementPointArray _measurementPoints;
		private int _filterPosition;
		private bool _aborted;
		private int _errorCode;
		private decimal _temperature = 20.0M;
		private string _serialNumber = "357-SIMULATOR_T";
		/// <summary>
		/// Index of the timer a WAI is blocked on, or -1; while it is set, no queued command runs.
		/// </summary>
		private int _activetimer = -1;
		private int _movingType = 3;
		private int _iterations = 1;
		private int _samplingTime = 4;
		private int _wellsX = 12;
		private int _wellsY = 8;
		private int _wellPointsX = 1;
		private int _wellPointsY = 1;
		/// <summary>
		/// Allows one SRE 4 status line per wait; re-armed whenever a new command is taken from the
		/// queue.
		/// </summary>
		private bool _sre = true;
		private volatile bool _communicationError;
		private TimeSpan _verResponseDelay = TimeSpan.Zero;

		public event EventHandler<CommunicationMessageEventArgs> CommunicationError = delegate { };

		public event EventHandler<CommunicationMessageEventArgs> NewResponse;

		public short ProductId => 0;

		public string SerialNumber => _serialNumber;

		public ISimulatorController Controller => this;

		/// <summary>
		/// Settings are loaded before the serial number is stored, and the thread is started last,
		/// so the first tick sees both.
		/// </summary>
		public bool Start(short productId, string serialNumber)
		{
			InitializeSimulator();
			_serialNumber = serialNumber;
			_simuthread.Start();
			return true;
		}

		public void Stop()
		{
			// Thread.Abort raises ThreadAbortException in the ticker; MainLoopTick catches it, but
			// the runtime rethrows it at the end of the catch, so the loop ends.
			_simuthread.Abort();
		}

		public bool SendCommand(string command)
		{
			// While a communication error is switched on, commands are refused instead of queued.
			if (_communicationError)
			{
				EventHelper.RaiseEvent(CommunicationError, this, new CommunicationMessageEventArgs
				{
					Message = command,
					Type = CommunicationMessageType.Device
				});
				return false;
			}

			SendCommandInternal(command);
			return true;
		}

		/// <summary>
		/// Goes straight to SendCommandInternal, so an abort gets through even while a
		/// communication error is switched on.
		/// </summary>
		public bool Abort()
		{
			SendCommandInternal(BrimerelDevice.AbortCommand);
			return true;
		}

		/// <summary>
		/// A null value removes the property; a null or empty name throws.
		/// </summary>
		public void SetProperty(string name, string value)
		{
			if (string.IsNullOrEmpty(name))
			{
				throw new ArgumentException();
			}

			if (value != null)
			{
				SetPropertyValue(name, value);
			}
			else
			{
				ClearPropertyValue(name);
			}
		}

		public string GetProperty(string name)
		{
			if (string.IsNullOrEmpty(name))
			{
				throw new ArgumentException();
			}

			return GetPropertyValue(name);
		}

		/// <summary>
		/// Null drops the provider, so later results are random again.
		/// </summary>
		void ISimulatorController.SetMeasurementResults(IEnumerable<double> values)
		{
			if (values != null)
			{
				_resultProvider = CreateResultProvider(values);
			}
			else
			{
				_resultProvider = null;
			}
		}

		/// <summary>
		/// Both status setters only store _errorCode. AddResponse writes it into the next END line
		/// that would otherwise read "END 0". A code of 100 or more is cleared after that one use;
		/// a smaller code stays until EAK or an abort clears it.
		/// </summary>
		void ISimulatorController.SetStatus(int statusCode)
		{
			_errorCode = statusCode;
		}

		void ISimulatorController.SetNextCommandStatus(int statusCode)
		{
			_errorCode = statusCode;
		}

		public void LoadSettings()
		{
			LoadSettingsInternal();
		}

		public void SaveSettings()
		{
			SaveSettingsInternal();
		}

		public void SetCommunicationError(bool enable)
		{
			_communicationError = enable;
		}

		public void SetVerResponseDelay(TimeSpan duration)
		{
			_verResponseDelay = duration;
		}

		private static ResultProvider CreateResultProvider(IEnumerable<double> values)
		{
			ResultProvider resultProvider = new ResultProvider();
			resultProvider.SetResults(values);
			return resultProvider;
		}

		/// <summary>
		/// Maps the sampling time code 0 to 14 to ticks of 10 ms, e.g. code 11 gives 7 ticks, a 70
		/// ms sleep per well. Any other code throws, which ends the measurement without its END
		/// line.
		/// </summary>
		private static int GetSamplingTimeInTicks(int samplingTimeValue)
		{
			switch (samplingTimeValue)
			{
				case 0:
					return 1;
				case 1:
					return 1;
				case 2:
					return 1;
				case 3:
					return 1;
				case 4:
					return 1;
				case 5:
					return 1;
				case 6:
					return 1;
				case 7:
					return 2;
				case 8:
					return 2;
				case 9:
					return 4;
				case 10:
					return 4;
				case 11:
					return 7;
				case 12:
					return 10;
				case 13:
					return 20;
				case 14:
					return 40;
				default:
					throw new ArgumentOutOfRangeException("samplingTimeValue");
			}
		}

		private static MeasurementPointArray CreateMeasurementPointArray(int wellsX, int wellsY, int wellPointsX, int wellPointsY, bool setAllPoints)
		{
			var result = new MeasurementPointArray(wellsX, wellsY, wellPointsX, wellPointsY);
			if (setAllPoints)
			{
				result.SetAll();
			}

			return result;
		}

		/// <summary>
		/// Reads the hex digits from last to first and appends each digit's four bits, lowest bit
		/// first, so entry i is bit i of the whole number. "1A" gives A = 0,1,0,1 and then 1 =
		/// 1,0,0,0. An empty string yields an empty array and true; any non-hex character yields
		/// false.
		/// </summary>
		private static bool TryParseHexMask(string value, out bool[] bitArray)
		{
			char[] chars = value.ToCharArray();
			List<bool> bits = new List<bool>();
			for (int index = chars.Length - 1; index >= 0; index--)
			{
				bool[] charBits = ConvertHexCharToBitArray(chars[index]);
				if (charBits != null)
				{
					bits.AddRange(charBits);
					continue;
				}

				bitArray = null;
				return false;
			}

			bitArray = bits.ToArray();
			return true;
		}

		private static bool[] ConvertHexCharToBitArray(char value)
		{
			if (int.TryParse(value.ToString(CultureInfo.InvariantCulture), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int digit))
			{
				bool[] bits = new bool[4];
				for (int i = 0; i < 4; i++)
				{
					bits[i] = IsBitSet(digit, i);
				}

				return bits;
			}

			return null;
		}

		private static bool IsBitSet(int value, int bitIndex)
		{
			int mask = 1 << bitIndex;
			return (value & mask) == mask;
		}

		private void InitializeSimulator()
		{
			// All six wait timers restart at 0, and the plate defaults to 12 × 8 wells with one
			// point each, all selected.
			_timers[0] = _timers[1] = _timers[2] = _timers[3] = _timers[4] = _timers[5] = 0;
			_measurementPoints = CreateMeasurementPointArray(12, 8, 1, 1, setAllPoints: true);
			LoadSettingsInternal();
			_simuthread = new Thread(SimuTicker);
			// The ticker takes the caller's UI culture. As a background thread, it does not keep
			// the process alive.
			_simuthread.CurrentUICulture = Thread.CurrentThread.CurrentUICulture;
			_simuthread.IsBackground = true;
			_simuthread.Name = "SimuTicker";
		}

		private void SetPropertyValue(string name, string value)
		{
			_properties[name] = value;
		}

		private string GetPropertyValue(string name)
		{
			if (_properties.TryGetValue(name, out string value))
			{
				return value;
			}

			return null;
		}

		private void ClearPropertyValue(string name)
		{
			_properties.TryRemove(name, out _);
		}

		/// <summary>
		/// Prefers the file on disk. Otherwise it returns the embedded default as a read-only
		/// stream when allowed, or null.
		/// </summary>
		private Stream GetConfigurationFile(bool allowDefaultConfig)
		{
			string configurationFilePath = GetConfigurationFilePath();
			if (File.Exists(configurationFilePath))
			{
				return File.OpenRead(configurationFilePath);
			}

			if (allowDefaultConfig)
			{
				return new MemoryStream(FcSimulatorResources.DefaultConfig, writable: false);
			}

			return null;
		}

		/// <summary>
		/// File.Create replaces any existing file of that name.
		/// </summary>
		private Stream CreateConfigurationFile()
		{
			string configurationFilePath = GetConfigurationFilePath();
			if (!Directory.Exists(configurationFilePath))
			{
				Directory.CreateDirectory(Path.GetDirectoryName(configurationFilePath));
			}

			return File.Create(configurationFilePath);
		}

		private string GetConfigurationFilePath()
		{
			string configurationFileFolderPath = GetConfigurationFileFolderPath();
			string configurationFileName = GetConfigurationFileName();
			return Path.Combine(configurationFileFolderPath, configurationFileName);
		}

		/// <summary>
		/// With no folder property set, the folder of the entry assembly is used.
		/// </summary>
		private string GetConfigurationFileFolderPath()
		{
			string propertyValue = GetPropertyValue(ConfigurationFileFolderPathPropertyName);
			if (!string.IsNullOrEmpty(propertyValue))
			{
				return propertyValue;
			}

			return Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
		}

		private string GetConfigurationFileName()
		{
			string propertyValue = GetPropertyValue(ConfigurationFileNamePropertyName);
			if (!string.IsNullOrEmpty(propertyValue))
			{
				return propertyValue;
			}

			return DefaultConfigurationFileName;
		}

		/// <summary>
		/// The provider is copied to a local once, so a concurrent SetMeasurementResults(null)
		/// cannot clear it between the check and the call. A null result falls back to a random
		/// value.
		/// </summary>
		private MeasurementResult GetMeasurementResult()
		{
			IResultProvider resultProvider = _resultProvider;
			if (resultProvider != null)
			{
				MeasurementResult result = resultProvider.GetResult();
				if (result != null)
				{
					return result;
				}
			}

			return GenerateMeasurementResult();
		}

		private MeasurementResult GenerateMeasurementResult()
		{
			return new MeasurementResult(MaxGeneratedAbsValue * _rand.NextDouble(), isOverflow: false);
		}

		/// <summary>
		/// With _errorCode 5, "MEA END 0" matches at index 3, so the line becomes "MEA " + "END 5".
		/// The bare echo line has no " END 0" and passes through unchanged. Trimming strips any
		/// trailing newline, so a single-line response always gets exactly one newline appended.
		/// </summary>
		private void AddResponse(string val)
		{
			string response;
			int endIndex = val.IndexOf(" END 0", StringComparison.Ordinal);
			if (_errorCode != 0 && endIndex != -1)
			{
				response = val.Substring(0, endIndex + 1) + "END " + _errorCode;
				if (_errorCode >= 100)
				{
					_errorCode = 0;
				}
			}
			else
			{
				response = val;
			}

			response = response.Trim();
			if (response.IndexOf('\n') == -1)
			{
				response += "\n";
			}

			OnNewResponse(response);
		}

		private void OnNewResponse(string response)
		{
			EventHelper.RaiseEvent(NewResponse, this, new CommunicationMessageEventArgs
			{
				Message = response,
				Type = CommunicationMessageType.Device
			});
		}

		/// <summary>
		/// Settings are saved on every 501st pass, when tickCount exceeds 500. Because each pass
		/// also spends time running commands, the interval in wall-clock time varies.
		/// </summary>
		private void SimuTicker()
		{
			int tickCount = 0;
			while (true)
			{
				MainLoopTick(null, null);
				Thread.Sleep(10);
				tickCount++;
				if (tickCount > 500)
				{
					tickCount = 0;
					SaveSettingsInternal();
				}
			}
		}

		/// <summary>
		/// Every load error is swallowed. _changed is cleared afterwards, so freshly loaded filters
		/// are not written straight back.
		/// </summary>
		private void LoadSettingsInternal()
		{
			try
			{
				using (Stream stream = GetConfigurationFile(allowDefaultConfig: true))
				{
					DeserializeConfiguration(stream);
					stream.Close();
				}
			}
			catch (Exception)
			{
			}

			_changed = false;
		}

		/// <summary>
		/// _changed is cleared even when writing fails, so a failed save is not retried until the
		/// next change.
		/// </summary>
		private void SaveSettingsInternal()
		{
			if (_changed)
			{
				try
				{
					using (Stream stream = CreateConfigurationFile())
					{
						SerializeConfiguration(stream);
						stream.Close();
					}
				}
				catch (Exception)
				{
				}
			}

			_changed = false;
		}

		private void SerializeConfiguration(Stream output)
		{
			using (StreamWriter streamWriter = new StreamWriter(output))
			{
				streamWriter.WriteLine("[Filters]");
				foreach (var filter in _filters.Values)
				{
					if (filter.Wavelength != 0)
					{
						// The date format holds a space, so one line splits into six or more
						// tokens: position, wavelength, date, time, Guid and name.
						// DeserializeConfiguration relies on that split. Filters with wavelength 0
						// are not written.
						streamWriter.WriteLine(string.Format("{0} {1} {2} {3} {4}", filter.Position, filter.Wavelength, filter.Added.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture), filter.Id, filter.Name));
					}
				}

				streamWriter.Close();
			}
		}

		/// <summary>
		/// The filters are cleared before reading, so an exception from a bad line leaves only the
		/// lines read before it. Lines with fewer than six tokens are skipped, and TryAdd keeps the
		/// first line of a repeated position.
		/// </summary>
		private void DeserializeConfiguration(Stream input)
		{
			using (StreamReader streamReader = new StreamReader(input))
			{
				_filters.Clear();
				string line;
				while ((line = streamReader.ReadLine()) != null)
				{
					if (line == "[Filters]")
					{
						continue;
					}

					string[] parts = line.Split(' ');
					if (parts.Length > 5)
					{
						string addedText = parts[2] + " " + parts[3];
						_filters.TryAdd(Convert.ToInt32(parts[0]), new SimulatorFilter(Convert.ToInt32(parts[0]), Convert.ToInt32(parts[1]), DateTime.ParseExact(addedText, "dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture), new Guid(parts[4]), parts[5]));
					}
				}

				streamReader.Close();
			}
		}

		/// <summary>
		/// _aborted is set before waiting for the mutex. That lets a running MEA, SCA or SHA loop
		/// on the ticker see it, stop early and release the mutex. The queue and the pending error
		/// code are then cleared, so "ABO END 0" is never rewritten.
		/// </summary>
		private bool SendAbortCommand()
		{
			_aborted = true;
			_mutex.WaitOne();
			_commands.Clear();
			_errorCode = 0;
			AddResponse("ABO END 0");
			_mutex.ReleaseMutex();
			_aborted = false;
			return true;
		}

		private void MainLoopTick(object sender, EventArgs e)
		{
			try
			{
				ExecuteMainLoop();
			}
			catch (ThreadAbortException)
			{
			}
			catch (Exception)
			{
				// A command whose arguments fail is dropped after its echo: the mutex taken for it
				// is let go and no timer stays active, so later commands still run.
				_activetimer = -1;
				_mutex.ReleaseMutex();
			}
		}

		private void ExecuteMainLoop()
		{
			// Snapshot of the tick before this pass. WAI measures its timers against it.
			int timer = _timer;
			_timer++;
			_mutex.WaitOne();
			// Skips the pass if _timer has moved past this single increment while the mutex was
			// being awaited.
			if (_timer > timer + 1)
			{
				_mutex.ReleaseMutex();
				return;
			}

			_curteminterval++;
			// With an interval of 100, a report goes out when the counter reaches 101. The
			// temperature is sent in tenths, truncated: 20.0 becomes "200", repeated five times.
			if (_temreportinterval != 0 && _curteminterval > _temreportinterval)
			{
				string temperatureText = ((int)(_temperature * 10m)).ToString();
				AddResponse("TEM " + temperatureText + " " + temperatureText + " " + temperatureText + " " + temperatureText + " " + temperatureText);
				_curteminterval = 0;
			}

			// All queued commands run in one pass unless a WAI blocks the queue or an abort stops
			// the loop.
			do
			{
				if (_activetimer > -1)
				{
					// With a timer expiring at tick 250 and _timer at 200, this sends one "SRE 4 0
					// 50", using the zero-based index. Once the tick passes 250, the timer is
					// reset and "WAI END 0" follows, except for the sixth timer (index 5), which
					// ends silently.
					int remaining = _timers[_activetimer] - _timer;
					if (remaining < 0)
					{
						_timers[_activetimer] = 0;
						if (_activetimer < 5)
						{
							AddResponse("WAI END 0");
						}

						_activetimer = -1;
					}
					else if (_sre)
					{
						AddResponse($"SRE 4 {_activetimer} {remaining}");
						_sre = false;
					}

					_mutex.ReleaseMutex();
					return;
				}

				if (_commands.Count <= 0)
				{
					break;
				}

				_sre = true;
				string command = _commands[0].Trim();
				string[] args = null;
				_commands.RemoveAt(0);
				// Only the first space separates the name. The rest is split on single spaces, so
				// doubled spaces give empty arguments. Only the name is upper-cased.
				if (command.IndexOf(' ') > -1)
				{
					args = command.Substring(command.IndexOf(' ') + 1).Split(' ');
					command = command.Substring(0, command.IndexOf(' '));
				}

				command = command.ToUpper();
				// Echo of the bare command name, sent before any result lines.
				AddResponse(command);
				switch (command)
				{
					// Arguments are position, wavelength and an optional name; missing or
					// non-numeric ones throw, and the command then ends without a DEF END line.
					// Wavelength 0 deletes the filter. Otherwise a filter at that position is
					// updated with the current time, or a new one with a fresh Guid is added.
					case "DEF":
						{
							int position = int.Parse(args[0]);
							int wavelength = int.Parse(args[1]);
							string name = string.Empty;
							if (args.Length >= 3)
							{
								name = args[2];
							}

							if (wavelength == 0)
							{
								_filters.TryRemove(position, out _);
							}
							else
							{
								SimulatorFilter simulatorFilter = null;
								foreach (SimulatorFilter value in _filters.Values)
								{
									if (value.Position == position)
									{
										simulatorFilter = value;
										break;
									}
								}

								if (simulatorFilter == null)
								{
									_filters.TryAdd(position, new SimulatorFilter(position, wavelength, DateTime.Now, Guid.NewGuid(), name));
								}
								else
								{
									simulatorFilter.Wavelength = wavelength;
									simulatorFilter.Added = DateTime.Now;
									simulatorFilter.Name = name;
								}
							}

							// Marked before the END line, so a host that saves on that line saves the new filter.
							_changed = true;
							AddResponse("DEF END 0");
							break;
						}
					case "EAK":
						// Reports the pending error code once and clears it before the END line,
						// so that line stays "EAK END 0".
						if (_errorCode != 0)
						{
							AddResponse("EAK " + _errorCode);
							_errorCode = 0;
						}

						AddResponse("EAK END 0");
						break;
					case "FIL":
						// The selected position is written into every MEA and SCA result line.
						_filterPosition = int.Parse(args[0]);
						AddResponse("FIL END 0");
						break;
					case "GET":
						{
							// Only the last character of the argument is used, so "FILTER_3" looks
							// up position 3 and only positions 0 to 9 can be found. An unknown
							// position yields just the END line.
							int position = int.Parse(args[0].Substring(args[0].Length - 1));
							SimulatorFilter simulatorFilter = null;
							foreach (SimulatorFilter value in _filters.Values)
							{
								if (value.Position == position)
								{
									simulatorFilter = value;
									break;
								}
							}

							if (simulatorFilter != null)
							{
								AddResponse(string.Format("GET FILTER_{0}={1}|{2}|{3}", position, simulatorFilter.Id, simulatorFilter.Name, simulatorFilter.Wavelength));
							}

							AddResponse("GET END 0");
							break;
						}
					case "MEA":
						{
							// Wells come from GetWellOrder. With sampling code 4 (one tick) and
							// all 96 wells selected, one iteration sleeps about 96 × 10 ms and
							// adds 96 ticks. Each line reads: name, value with four decimals,
							// tick, row, column, filter position and iteration.
							List<WellPosition> wellOrder = GetWellOrder(_movingType, _wellsX, _wellsY);
							bool intervalExceeded = false;
							for (int iteration = 0; iteration < _iterations; iteration++)
							{
								int iterationStart = _timer;
								foreach (WellPosition well in wellOrder)
								{
									// After an abort, every later iteration also breaks at once,
									// but the END line is still sent.
									if (_aborted)
									{
										break;
									}

									MeasurementResult measurementResult = GetMeasurementResult();
									int ticks = GetSamplingTimeInTicks(_samplingTime);
									Thread.Sleep(ticks * 10);
									_timer += ticks;
									string line = string.Format("{0} {1} {2} {3} {4} {5} {6}", command, measurementResult.Value.ToString("0.0000", CultureInfo.InvariantCulture), _timer, well.Y, well.X, _filterPosition, iteration);
									AddResponse(line);
								}

								// With an interval of 150 and 96 ticks elapsed, this sends "SRE 3
								// 54", adds 54 ticks and sleeps in 100 ms steps while 540, 440 and
								// so on down to 40 stay positive. That is six sleeps, about 600
								// ms. A negative wait sends no SRE line and turns the final line
								// into "MEA END 100".
								if (_kineticInterval > 0 && !_aborted)
								{
									int elapsed = _timer - iterationStart;
									int waitTime = _kineticInterval - elapsed;
									if (waitTime >= 0)
									{
										AddResponse("SRE 3 " + waitTime);
										for (_timer += waitTime, waitTime *= 10; waitTime > 0; waitTime -= 100)
										{
											Thread.Sleep(100);
											if (_endtimer || _aborted)
											{
												break;
											}
										}
									}
									else
									{
										intervalExceeded = true;
									}
								}

								_endtimer = false;
							}

							if (intervalExceeded)
							{
								AddResponse("MEA END 100");
							}
							else
							{
								AddResponse("MEA END 0");
							}

							break;
						}
					case "MPA":
						// Moving type, iteration count, kinetic interval in ticks and sampling
						// time code, in that order.
						_movingType = int.Parse(args[0]);
						_iterations = int.Parse(args[1]);
						_kineticInterval = int.Parse(args[2]);
						_samplingTime = int.Parse(args[3]);
						AddResponse("MPA END 0");
						break;
					case "PAR":
						AddResponse("PAR END 0");
						break;
					case "PIN":
						AddResponse("PIN END 0");
						break;
					case "PLA":
						// Well counts come from the fifth and sixth arguments. The point array is
						// rebuilt with every well selected, which discards an earlier SEL
						// selection.
						_wellsX = int.Parse(args[4]);
						_wellsY = int.Parse(args[5]);
						_wellPointsX = 1;
						_wellPointsY = 1;
						_measurementPoints = CreateMeasurementPointArray(_wellsX, _wellsY, _wellPointsX, _wellPointsY, setAllPoints: true);
						AddResponse("PLA END 0");
						break;
					case "POU":
						AddResponse("POU END 0");
						break;
					case "PUT":
						// SetUserData may throw, in which case _changed stays unset and no END
						// line is sent.
						SetUserData(args);
						_changed = true;
						AddResponse("PUT END 0");
						break;
					case "REP":
						{
							if (args == null || args.Length == 0)
							{
								AddResponse("REP END 0");
								break;
							}

							// Subquery 0 gives the serial number, 2 the instrument name, 4 one
							// line per stored filter, and 8 the current tick followed by fixed
							// lines. Any other code gives just the END line.
							if (args[0] == "0")
							{
								AddResponse("REP 0 " + _serialNumber);
							}
							else if (args[0] == "2")
							{
								AddResponse("REP 2 " + DefaultInstrumentName);
							}
							else if (args[0] == "4")
							{
								foreach (SimulatorFilter filter in _filters.Values)
								{
									AddResponse(string.Format("REP 4 {0} {1} 0.0 {2} {3}", filter.Position, filter.Wavelength, filter.Added.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture), filter.Name));
								}
							}
							else if (args[0] == "8")
							{
								AddResponse("REP 8 0 " + _timer);
								AddResponse("REP 8 1 1");
								AddResponse("REP 8 2 1");
								AddResponse("REP 8 3 1");
								AddResponse("REP 8 4 1");
								AddResponse("REP 8 5 1");
								AddResponse("REP 8 6 1");
								AddResponse("REP 8 7 1");
								AddResponse("REP 8 8 1");
								AddResponse("REP 8 9 1");
							}
							else if (args[0] == "9")
							{
								AddResponse("REP 9 0 0 0 50");
							}

							AddResponse("REP END 0");
							break;
						}
					case "SCA":
						{
							// Same flow as MEA, with SCA in the result and END lines.
							List<WellPosition> wellOrder = GetWellOrder(_movingType, _wellsX, _wellsY);
							bool intervalExceeded = false;
							for (int iteration = 0; iteration < _iterations; iteration++)
							{
								int iterationStart = _timer;
								foreach (WellPosition well in wellOrder)
								{
									if (_aborted)
									{
										break;
									}

									MeasurementResult measurementResult = GetMeasurementResult();
									int ticks = GetSamplingTimeInTicks(_samplingTime);
									Thread.Sleep(ticks * 10);
									_timer += ticks;
									string line = string.Format("{0} {1} {2} {3} {4} {5} {6}", command, measurementResult.Value.ToString("0.0000", CultureInfo.InvariantCulture), _timer, well.Y, well.X, _filterPosition, iteration);
									AddResponse(line);
								}

								if (_kineticInterval > 0 && !_aborted)
								{
									int elapsed = _timer - iterationStart;
									int waitTime = _kineticInterval - elapsed;
									if (waitTime >= 0)
									{
										AddResponse("SRE 3 " + waitTime);
										for (_timer += waitTime, waitTime *= 10; waitTime > 0; waitTime -= 100)
										{
											Thread.Sleep(100);
											if (_endtimer || _aborted)
											{
												break;
											}
										}
									}
									else
									{
										intervalExceeded = true;
									}
								}

								_endtimer = false;
							}

							if (intervalExceeded)
							{
								AddResponse("SCA END 100");
							}
							else
							{
								AddResponse("SCA END 0");
							}

							break;
						}
					case "SEL":
						ParseSelCommand(args);
						AddResponse("SEL END 0");
						break;
					case "SHA":
						{
							// The duration is in ticks. The tick counter jumps by the full
							// duration at once, while the sleep takes ten milliseconds per tick in
							// 100 ms steps, and an abort cuts it short. A duration of zero or less
							// sends only the END line.
							int duration = Convert.ToInt32(args[0]);
							if (duration > 0)
							{
								AddResponse("SRE 5 " + duration);
								_timer += duration;
								for (duration *= 10; duration > 0; duration -= 100)
								{
									Thread.Sleep(100);
									if (_endtimer || _aborted)
									{
										break;
									}
								}
							}

							AddResponse("SHA END 0");
							break;
						}
					case "TEM":
						if (args != null)
						{
							if (args.Length >= 1)
							{
								// The first argument is in tenths, so "370" sets 37.0. Zero
								// restores 20.0. The third argument sets the report interval in
								// ticks. With no arguments, the current temperature is simply
								// reported.
								_temperature = Convert.ToDecimal(args[0], CultureInfo.InvariantCulture) / 10m;
								if (_temperature == decimal.Zero)
								{
									_temperature = 20.0M;
								}
							}

							if (args.Length >= 3)
							{
								_temreportinterval = Convert.ToInt32(args[2]);
							}
						}

						string temperatureText = ((int)(_temperature * 10m)).ToString();
						AddResponse("TEM " + temperatureText + " " + temperatureText + " " + temperatureText + " " + temperatureText + " " + temperatureText);
						AddResponse("TEM END 0");
						break;
					case "VER":
						// The delay runs on the ticker while it holds the mutex, so queued
						// commands and SendCommand callers wait as well.
						Thread.Sleep(_verResponseDelay);
						AddResponse("VER " + DefaultInstrumentName + " 1.00.94 " + _serialNumber);
						AddResponse("VER END 0");
						break;
					case "WAI":
						// With one argument, the command waits on timer n (1-based) against this
						// pass's tick snapshot. If "WAI 2 300" armed timer 2 at tick 1000 and "WAI
						// 2" arrives at tick 1100, the reply is "WAI 2 200", and "WAI END 0"
						// follows once the timer has passed. A timer that has already expired,
						// including one never armed, gives "WAI END 100" at once.
						if (args.Length == 1)
						{
							_activetimer = Convert.ToInt32(args[0]) - 1;
							int remainingTicks = _timers[_activetimer] - timer;
							if (remainingTicks < 0)
							{
								_activetimer = -1;
								AddResponse(command + " END 100");
							}
							else
							{
								AddResponse(command + " " + (_activetimer + 1) + " " + remainingTicks);
							}
						}
						else
						{
							// With two arguments, the command arms timer n to expire the given
							// number of ticks after this pass's snapshot. A number outside 1 to 6
							// throws, and no END line is sent.
							int timerIndex = Convert.ToInt32(args[0]) - 1;
							int waitDuration = Convert.ToInt32(args[1]);
							_timers[timerIndex] = timer + waitDuration;
							AddResponse(command + " END 0");
						}

						break;
					default:
						AddResponse(command + " END 0");
						break;
				}
			}
			while (_commands.Count > 0 && !_aborted);

			_mutex.ReleaseMutex();
		}

		/// <summary>
		/// Expects one "KEY=id|name|wavelength|n" argument. Position is the key's last character.
		/// Empty data for a FILTER_ key is ignored, and the fourth field must parse as an integer.
		/// Wavelength 0 or an empty Guid deletes the filter. Otherwise the filter is updated with
		/// the given Guid or added, stamped with the current time.
		/// </summary>
		private void SetUserData(string[] pars)
		{
			string key = pars[0].Substring(0, pars[0].IndexOf("="));
			string data = pars[0].Substring(pars[0].IndexOf("=") + 1);
			if (data == string.Empty && key.StartsWith("FILTER_"))
			{
				return;
			}

			string[] parts = data.Split('|');
			int position = Convert.ToInt32(key.Substring(key.Length - 1));
			Guid id = new Guid(parts[0]);
			string name = parts[1];
			int wavelength = Convert.ToInt32(parts[2]);
			Convert.ToInt32(parts[3]);
			if (wavelength == 0 || id == Guid.Empty)
			{
				_filters.TryRemove(position, out _);
				return;
			}

			SimulatorFilter simulatorFilter = null;
			foreach (SimulatorFilter value in _filters.Values)
			{
				if (value.Position == position)
				{
					simulatorFilter = value;
					break;
				}
			}

			if (simulatorFilter == null)
			{
				_filters.TryAdd(position, new SimulatorFilter(position, wavelength, DateTime.Now, id, name));
				return;
			}

			simulatorFilter.Id = id;
			simulatorFilter.Name = name;
			simulatorFilter.Wavelength = wavelength;
			simulatorFilter.Added = DateTime.Now;
		}

		/// <summary>
		/// The first argument is a 1-based first column, followed by one hex mask per column, where
		/// bit i selects row i. On 12 × 8, "SEL 3 FF" selects all eight rows of column index 2.
		/// Every check runs before the selection is touched, so on false the selection is
		/// unchanged. On success, columns not listed end up unselected. The caller answers "SEL END
		/// 0" either way.
		/// </summary>
		private bool ParseSelCommand(string[] args)
		{
			if (!uint.TryParse(args[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out uint firstColumn))
			{
				return false;
			}

			List<bool[]> columnMasks = new List<bool[]>();
			for (int i = 1; i < args.Length; i++)
			{
				if (!TryParseHexMask(args[i], out bool[] bitArray))
				{
					return false;
				}

				columnMasks.Add(bitArray);
			}

			if (firstColumn < 1)
			{
				return false;
			}

			MeasurementPointArray measurementPoints = _measurementPoints;
			int startColumn = (int)(firstColumn - 1);
			if (startColumn + columnMasks.Count > measurementPoints.MeasurementPointCountX)
			{
				return false;
			}

			foreach (bool[] mask in columnMasks)
			{
				if (Array.LastIndexOf(mask, value: true) >= measurementPoints.MeasurementPointCountY)
				{
					return false;
				}
			}

			measurementPoints.ClearAll();
			int column = startColumn;
			foreach (bool[] mask in columnMasks)
			{
				measurementPoints.SetColumnValues(column, mask);
				column++;
			}

			return true;
		}

		private void SendCommandInternal(string command)
		{
			// The abort is handled synchronously on the caller's thread rather than queued.
			// _endtimer is set first, so kinetic and SHA waits stop.
			if (command == BrimerelDevice.AbortCommand)
			{
				_endtimer = true;
				SendAbortCommand();
				return;
			}

			_mutex.WaitOne();
			_commands.Add(command);
			_mutex.ReleaseMutex();
		}

		/// <summary>
		/// Type 1 reads rows from column 0 upward, and type 2 reads rows from the last column down.
		/// Types 3 and 4 snake across rows, starting at the left and at the right respectively.
		/// Types 5 and 6 read columns from row 0 upward and downward. Types 7 and 8 snake down
		/// columns. Unselected wells are skipped, and any other type gives an empty list, so MEA
		/// and SCA send only their END line.
		/// </summary>
		private List<WellPosition> GetWellOrder(int type, int columns, int rows)
		{
			List<WellPosition> order = new List<WellPosition>();
			switch (type)
			{
				case 1:
					for (int y = 0; y < rows; y++)
					{
						for (int x = 0; x < columns; x++)
						{
							if (WellIsSelected(x, y))
							{
								order.Add(new WellPosition(x, y));
							}
						}
					}

					break;
				case 2:
					for (int y = 0; y < rows; y++)
					{
						for (int x = columns - 1; x >= 0; x--)
						{
							if (WellIsSelected(x, y))
							{
								order.Add(new WellPosition(x, y));
							}
						}
					}

					break;
				case 3:
					for (int y = 0; y < rows; y++)
					{
						if (y % 2 == 0)
						{
							for (int x = 0; x < columns; x++)
							{
								if (WellIsSelected(x, y))
								{
									order.Add(new WellPosition(x, y));
								}
							}

							continue;
						}

						for (int x = columns - 1; x >= 0; x--)
						{
							if (WellIsSelected(x, y))
							{
								order.Add(new WellPosition(x, y));
							}
						}
					}

					break;
				case 4:
					for (int y = 0; y < rows; y++)
					{
						if (y % 2 == 0)
						{
							for (int x = columns - 1; x >= 0; x--)
							{
								if (WellIsSelected(x, y))
								{
									order.Add(new WellPosition(x, y));
								}
							}

							continue;
						}

						for (int x = 0; x < columns; x++)
						{
							if (WellIsSelected(x, y))
							{
								order.Add(new WellPosition(x, y));
							}
						}
					}

					break;
				case 5:
					for (int x = 0; x < columns; x++)
					{
						for (int y = 0; y < rows; y++)
						{
							if (WellIsSelected(x, y))
							{
								order.Add(new WellPosition(x, y));
							}
						}
					}

					break;
				case 6:
					for (int x = 0; x < columns; x++)
					{
						for (int y = rows - 1; y >= 0; y--)
						{
							if (WellIsSelected(x, y))
							{
								order.Add(new WellPosition(x, y));
							}
						}
					}

					break;
				case 7:
					for (int x = 0; x < columns; x++)
					{
						if (x % 2 == 0)
						{
							for (int y = 0; y < rows; y++)
							{
								if (WellIsSelected(x, y))
								{
									order.Add(new WellPosition(x, y));
								}
							}

							continue;
						}

						for (int y = rows - 1; y >= 0; y--)
						{
							if (WellIsSelected(x, y))
							{
								order.Add(new WellPosition(x, y));
							}
						}
					}

					break;
				case 8:
					for (int x = 0; x < columns; x++)
					{
						if (x % 2 == 0)
						{
							for (int y = rows - 1; y >= 0; y--)
							{
								if (WellIsSelected(x, y))
								{
									order.Add(new WellPosition(x, y));
								}
							}

							continue;
						}

						for (int y = 0; y < rows; y++)
						{
							if (WellIsSelected(x, y))
							{
								order.Add(new WellPosition(x, y));
							}
						}
					}

					break;
			}

			return order;
		}

		private bool WellIsSelected(int x, int y)
		{
			// A well counts as selected if any of its measurement points is active.
			return _measurementPoints.ContainsActiveMeasurementPoints(x, y);
		}

		/// <summary>
		/// Zero-based column (X) and row (Y) of one well.
		/// </summary>
		private class WellPosition
		{
			public readonly int X;
			public readonly int Y;

			public WellPosition(int x, int y)
			{
				X = x;
				Y = y;
			}
		}

		private class SimulatorFilter
		{
			/// <summary>
			/// Readonly because it is also the filter's key in _filters. DEF and PUT change the
			/// other fields in place.
			/// </summary>
			public readonly int Position;

			public SimulatorFilter(int position, int wavelength, DateTime added, Guid id, string name)
			{
				Position = position;
				Wavelength = wavelength;
				Added = added;
				Id = id;
				Name = name;
			}

			public int Wavelength { get; set; }

			public DateTime Added { get; set; }

			public Guid Id { get; set; }

			public string Name { get; set; }
		}
	}
}
