/*
 * Property-change hooks for the main view model. Each generated setter calls its hook, which then
 * writes a flight-controller parameter through SetParameterDirectly, raises change notifications
 * for derived canvas and detail properties, saves the app config, or starts refresh work for a
 * setup card. The IMU and antenna offset hooks divide the UI value by 100 and flip the sign on Z.
 * Their write is skipped while _isSyncingInsOffsets or _isSyncingAntennaOffsets is set, so values
 * loaded from parameters are not written back. Sidebar hooks use _isConfigLoading to choose
 * between an instant resize and an animated one. A static helper builds a process that opens a
 * folder in the platform file browser.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.Controls.ApplicationLifetimes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GcsX;
using System.Text.Json;
using GcsX.Models;
using GcsX.Services;
using GcsX.ViewModels;

namespace GcsX.ViewModels
{
	public partial class MainViewModel : ViewModelBase, IParametersViewModel, IDisposable
	{
		/// <summary>
		/// Writes the third IMU's X offset to INS_POS3_X scaled down by 100, so 25 becomes 0.25. An
		/// X change moves the Y coordinate on the top canvas, which is why Imu3CanvasY is notified.
		/// </summary>
		partial void OnImu3OffsetXChanged(float value)
		{
			if (!_isSyncingInsOffsets)
			{
				SetParameterDirectly("INS_POS3_X", value / 100.0f);
			}
			OnPropertyChanged(nameof(Imu3CanvasY));
			OnPropertyChanged(nameof(Imu3OffsetDetails));
		}

		/// <summary>
		/// A Y change moves the X position on both the top and the side canvas, so both are
		/// notified.
		/// </summary>
		partial void OnImu3OffsetYChanged(float value)
		{
			if (!_isSyncingInsOffsets)
			{
				SetParameterDirectly("INS_POS3_Y", value / 100.0f);
			}
			OnPropertyChanged(nameof(Imu3CanvasX));
			OnPropertyChanged(nameof(Imu3SideCanvasX));
			OnPropertyChanged(nameof(Imu3OffsetDetails));
		}

		/// <summary>
		/// Z is negated as well as scaled: a UI value of 10 is stored as -0.1 in INS_POS3_Z.
		/// </summary>
		partial void OnImu3OffsetZChanged(float value)
		{
			if (!_isSyncingInsOffsets)
			{
				SetParameterDirectly("INS_POS3_Z", -value / 100.0f);
			}
			OnPropertyChanged(nameof(Imu3SideCanvasY));
			OnPropertyChanged(nameof(Imu3OffsetDetails));
		}

		/// <summary>
		/// The inner and middle columns are recomputed first, and only then the outer sidebar
		/// target width, from both expansion flags.
		/// </summary>
		partial void OnIsLeftPanelExpandedChanged(bool value)
		{
			UpdateInnerColumnsForExpandedStates();
			UpdateMiddleColumnWidthForStates();
			var targetWidth = GetSidebarTargetWidth(value, IsWorkspaceExpanded);
			// While config is loading, the width is set at once with no animation.
			if (_isConfigLoading)
			{
				LeftColumnWidth = new GridLength(targetWidth);
			}
			else
			{
				AnimateSidebar(targetWidth);
			}
		}

		partial void OnIsWorkspaceExpandedChanged(bool value)
		{
			UpdateInnerColumnsForExpandedStates();
			UpdateMiddleColumnWidthForStates();
			var targetWidth = GetSidebarTargetWidth(IsLeftPanelExpanded, value);
			if (_isConfigLoading)
			{
				LeftColumnWidth = new GridLength(targetWidth);
			}
			else
			{
				AnimateSidebar(targetWidth);
			}
		}

		partial void OnConnectionColumnWidthChanged(GridLength value)
		{
		}

		/// <summary>
		/// User resizes are handled here only outside config loading and sidebar animation, and
		/// only for absolute widths, not star or auto sizes.
		/// </summary>
		partial void OnWorkspaceColumnWidthChanged(GridLength value)
		{
			if (!_isConfigLoading && !_isAnimatingSidebar && value.IsAbsolute)
			{
				if (IsWorkspaceExpanded)
				{
					// Clamps the width to a minimum of 166. Writing the backing field and raising
					// the notification by hand does not call this hook again; a drag to 120 ends
					// at 166.
					if (value.Value < 166d)
					{
						_workspaceColumnWidth = new GridLength(166d);
						OnPropertyChanged(nameof(WorkspaceColumnWidth));
						_lastWorkspaceWidth = 166d;
					}
					else
					{
						_lastWorkspaceWidth = value.Value;
					}
					// The outer sidebar width is then updated to match the new inner width.
					UpdateOuterWidthFromInner();
				}
			}
		}

		partial void OnMiddleColumnWidthChanged(GridLength value)
		{
			// Intermediate widths set during sidebar animation are not recorded as the last middle
			// width.
			if (!_isAnimatingSidebar && value.IsAbsolute)
			{
				_lastMiddleColumnWidth = value.Value;
			}
		}

		partial void OnIsFlightViewChanged(bool value)
		{
			SaveAppConfig();
		}

		partial void OnIsPlanViewChanged(bool value)
		{
			SaveAppConfig();
		}

		partial void OnIsFirmwareViewChanged(bool value)
		{
			if (value)
			{
				Firmware.CleanupOldFlashLogs(10);
				// Starts the manifest load without awaiting it, so the view opens without waiting.
				_ = Firmware.EnsureManifestLoadedAsync();
			}
		}

		partial void OnIsSetupViewChanged(bool value)
		{
			SaveAppConfig();
			// The motor preview is refreshed only when the setup view becomes visible on the
			// FrameType section.
			if (value && CurrentSetupSection == "FrameType")
			{
				Setup.UpdateMotorPreview();
			}
		}

		partial void OnCurrentSetupSectionChanged(string value)
		{
			SaveAppConfig();
			// Each known section refreshes its own card when it is entered; any other name only
			// saves the config.
			if (value == "FrameType")
			{
				Setup.UpdateMotorPreview();
			}
			else if (value == "FlightModes")
			{
				Setup.FlightModesCard.InitializeSync();
			}
			else if (value == "Failsafe")
			{
				Setup.FailsafeCard.InitializeSync();
			}
			else if (value == "HardwareId")
			{
				Setup.HardwareIdCard.RefreshHardwareIds();
			}
			else if (value == "GeoFence")
			{
				Setup.GeoFenceCard.NotifyPropertiesChanged();
			}
			else if (value == "PidTuning")
			{
				Setup.PidTuningCard.InitializeSync();
			}
			else if (value == "ServoOutput")
			{
				Setup.ServoOutputCard.InitializeSync();
			}
		}

		partial void OnIsSetupExpandedChanged(bool value)
		{
			SaveAppConfig();
		}

		partial void OnIsConfigExpandedChanged(bool value)
		{
			SaveAppConfig();
		}

		partial void OnIsParametersReadyChanged(bool value)
		{
			AiAgent?.NotifyParameterAvailabilityChanged();
		}

		partial void OnSearchTextChanged(string value)
		{
			// Stop and restart timer on every keystroke for reliable debouncing
			_searchDebounceTimer?.Stop();
			_searchDebounceTimer?.Start();
		}

		partial void OnGridSearchTextChanged(string value)
		{
			// Stop and restart timer on every keystroke for reliable debouncing
			_gridSearchDebounceTimer?.Stop();
			_gridSearchDebounceTimer?.Start();
		}

		partial void OnSelectedGridFilterChanged(string value)
		{
			// Reapplies the grid filter to the currently selected tree node.
			UpdateGridParameters(SelectedNode);
			SaveAppConfig();
		}

		partial void OnSelectedNodeChanged(ParameterTreeNodeViewModel? value)
		{
			UpdateSelectedParameterDetails(value);
			UpdateGridParameters(value);
			// The grid selection follows only parameter leaves; choosing a category node clears
			// it.
			if (value != null && value.IsParameter)
			{
				SelectedGridItem = value;
			}
			else
			{
				SelectedGridItem = null;
			}
			// Per-board settings are saved only while connected to a known board, and not during a
			// programmatic detail update.
			if (IsConnected && !string.IsNullOrEmpty(_currentBoardId) && !_isUpdatingDetails)
			{
				SaveCurrentBoardSettingsDebounced();
			}
			if (value != null)
			{
				// Avoid overwriting the loaded selection while connecting/loading parameters
				if (!IsConnected || _isInitialParamLoadComplete)
				{
					if (!_isUpdatingDetails)
					{
						LastSelectedParameterPath = value.FullPath;
						SaveAppConfig();
					}
				}
			}
		}

		partial void OnSelectedGridItemChanged(ParameterTreeNodeViewModel? value)
		{
			if (value != null && value.IsParameter)
			{
				UpdateSelectedParameterDetails(value);
			}
		}

		partial void OnSelectedEnumOptionChanged(ParameterOption? value)
		{
			// Ignores option changes made while details are being filled in, and null selections.
			if (_isUpdatingDetails || value == null)
			{
				return;
			}
			// The "0.####" format trims trailing zeros and rounds to four decimals: 3 gives "3",
			// 2.5 gives "2.5" and 0.123456 gives "0.1235".
			SelectedParamValueText = value.Key.ToString("0.####");
		}

		partial void OnSelectedDroneClassChanged(string value)
		{
			OnPropertyChanged(nameof(IsMovingBaseRtkEnabled));
			// For this drone class, both GPS GNSS mode parameters are set to 77.
			if (value == "RockED1")
			{
				SetParameterDirectly("GPS1_GNSS_MODE", 77f);
				SetParameterDirectly("GPS2_GNSS_MODE", 77f);
			}
			// A class change reapplies the moving-base RTK parameters if that option is already
			// selected.
			if (IsMovingBaseRtkSelected)
			{
				ApplyMovingBaseRtkParameters();
			}
		}

		partial void OnSelectedFcChanged(string value)
		{
		}

		partial void OnIsMovingBaseRtkSelectedChanged(bool value)
		{
			// Parameters are applied only when the option is turned on and the current class
			// allows it; suggestions refresh either way.
			if (value && IsMovingBaseRtkEnabled)
			{
				ApplyMovingBaseRtkParameters();
			}
			RefreshParameterSuggestions();
		}

		/// <summary>
		/// The base antenna maps to GPS1_POS_* with the same scaling and axis swap as the IMU
		/// offsets.
		/// </summary>
		partial void OnBaseOffsetXChanged(float value)
		{
			if (!_isSyncingAntennaOffsets)
			{
				SetParameterDirectly("GPS1_POS_X", value / 100.0f);
			}
			OnPropertyChanged(nameof(BaseCanvasY));
			OnPropertyChanged(nameof(BaseOffsetDetails));
		}

		partial void OnBaseOffsetYChanged(float value)
		{
			if (!_isSyncingAntennaOffsets)
			{
				SetParameterDirectly("GPS1_POS_Y", value / 100.0f);
			}
			OnPropertyChanged(nameof(BaseCanvasX));
			OnPropertyChanged(nameof(BaseSideCanvasX));
			OnPropertyChanged(nameof(BaseOffsetDetails));
		}

		partial void OnBaseOffsetZChanged(float value)
		{
			if (!_isSyncingAntennaOffsets)
			{
				SetParameterDirectly("GPS1_POS_Z", -value / 100.0f);
			}
			OnPropertyChanged(nameof(BaseSideCanvasY));
			OnPropertyChanged(nameof(BaseOffsetDetails));
		}

		/// <summary>
		/// The rover antenna maps to GPS2_POS_* in the same way.
		/// </summary>
		partial void OnRoverOffsetXChanged(float value)
		{
			if (!_isSyncingAntennaOffsets)
			{
				SetParameterDirectly("GPS2_POS_X", value / 100.0f);
			}
			OnPropertyChanged(nameof(RoverCanvasY));
			OnPropertyChanged(nameof(RoverOffsetDetails));
		}

		partial void OnRoverOffsetYChanged(float value)
		{
			if (!_isSyncingAntennaOffsets)
			{
				SetParameterDirectly("GPS2_POS_Y", value / 100.0f);
			}
			OnPropertyChanged(nameof(RoverCanvasX));
			OnPropertyChanged(nameof(RoverSideCanvasX));
			OnPropertyChanged(nameof(RoverOffsetDetails));
		}

		partial void OnRoverOffsetZChanged(float value)
		{
			if (!_isSyncingAntennaOffsets)
			{
				SetParameterDirectly("GPS2_POS_Z", -value / 100.0f);
			}
			OnPropertyChanged(nameof(RoverSideCanvasY));
			OnPropertyChanged(nameof(RoverOffsetDetails));
		}

		partial void OnActiveParameterSuggestionChanged(ParameterSuggestion? value)
		{
			// Re-evaluates whether the apply-suggestion command can run for the new suggestion.
			ApplyParameterSuggestionCommand.NotifyCanExecuteChanged();
		}

		partial void OnUpdateSpeedChanged(string? value)
		{
			ApplyUpdateSpeed();
			SaveAppConfig();
		}

        /// <summary>
        /// Resolves the path to an absolute one, then picks the folder opener: explorer.exe with
        /// the native path on Windows, and open or xdg-open with forward slashes on macOS or Linux.
        /// It returns null on any other platform. ArgumentList passes the path as one argument
        /// without manual quoting.
        /// </summary>
        private static ProcessStartInfo? CreateOpenDirectoryProcessStart(string path)
        {
            string fullPath = Path.GetFullPath(path);
            string normalizedPath = fullPath.Replace("\\", "/");

            if (OperatingSystem.IsWindows())
            {
                return new ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    ArgumentList = { fullPath },
                    UseShellExecute = false
                };
            }

            if (OperatingSystem.IsMacOS())
            {
                return new ProcessStartInfo
                {
                    FileName = "open",
                    ArgumentList = { normalizedPath },
                    UseShellExecute = false
                };
            }

            if (OperatingSystem.IsLinux())
            {
                return new ProcessStartInfo
                {
                    FileName = "xdg-open",
                    ArgumentList = { normalizedPath },
                    UseShellExecute = false
                };
            }

            // Callers must handle null, meaning no known way to open a folder here.
            return null;
        }
    }
}
