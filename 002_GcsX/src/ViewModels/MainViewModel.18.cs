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
using GcsX.Mavlink;
using System.Text.Json;
using GcsX.Models;
using GcsX.Services;
using GcsX.ViewModels;
using GcsX.VideoSurface;

namespace GcsX.ViewModels
{
	public partial class MainViewModel : ViewModelBase, IParametersViewModel, IDisposable
	{
		private void OnImu3OffsetXChanged(float value)
		{
			if (!_isSyncingInsOffsets)
			{
				// The slider value is divided by 100 before it is written to INS_POS3_X, so 25 on
				// the slider becomes 0.25. The guard skips the write while offsets are being
				// loaded from parameters, which keeps a sync from echoing values straight back.
				SetParameterDirectly("INS_POS3_X", value / 100.0f);
			}
			// A change in X moves the marker vertically on the top-down canvas, so the Y canvas
			// coordinate is the one that gets refreshed.
			OnPropertyChanged(nameof(Imu3CanvasY));
			OnPropertyChanged(nameof(Imu3OffsetDetails));
		}

		private void OnImu3OffsetYChanged(float value)
		{
			if (!_isSyncingInsOffsets)
			{
				SetParameterDirectly("INS_POS3_Y", value / 100.0f);
			}
			// A change in Y moves the marker horizontally in both the top and side views.
			OnPropertyChanged(nameof(Imu3CanvasX));
			OnPropertyChanged(nameof(Imu3SideCanvasX));
			OnPropertyChanged(nameof(Imu3OffsetDetails));
		}

		private void OnImu3OffsetZChanged(float value)
		{
			if (!_isSyncingInsOffsets)
			{
				// The slider value is divided by 100 and its sign is flipped before it becomes
				// INS_POS3_Z, so the canvas treats up as positive while the parameter treats down
				// as positive. For example, 25 on the slider is written as -0.25.
				SetParameterDirectly("INS_POS3_Z", -value / 100.0f);
			}
			OnPropertyChanged(nameof(Imu3SideCanvasY));
			OnPropertyChanged(nameof(Imu3OffsetDetails));
		}

		private void OnIsLeftPanelExpandedChanged(bool value)
		{
			UpdateInnerColumnsForExpandedStates();
			UpdateMiddleColumnWidthForStates();
			var targetWidth = GetSidebarTargetWidth(value, IsWorkspaceExpanded);
			// While the saved config is loading, the width is set directly so that startup doesn't
			// animate. At all other times the sidebar animates to the width worked out from both
			// expanded flags.
			if (_isConfigLoading)
			{
				LeftColumnWidth = new GridLength(targetWidth);
			}
			else
			{
				AnimateSidebar(targetWidth);
			}
		}

		/// <summary>
		/// Mirrors OnIsLeftPanelExpandedChanged: the sidebar width depends on both flags, so either
		/// flag changing triggers the same recalculation.
		/// </summary>
		private void OnIsWorkspaceExpandedChanged(bool value)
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

		private void OnConnectionColumnWidthChanged(GridLength value)
		{
		}

		private void OnWorkspaceColumnWidthChanged(GridLength value)
		{
			// This only reacts to user drags of an absolute width. Changes made by config loading
			// or by the sidebar animation are ignored so they don't overwrite the remembered
			// width.
			if (!_isConfigLoading && !_isAnimatingSidebar && value.IsAbsolute)
			{
				if (IsWorkspaceExpanded)
				{
					// The workspace column has a minimum of 166. Narrower drags are clamped by
					// writing the backing field and raising the change notification by hand, which
					// avoids calling back into this handler.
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
					UpdateOuterWidthFromInner();
				}
			}
		}

		private void OnMiddleColumnWidthChanged(GridLength value)
		{
			// Widths set during the sidebar animation are in-between values, so they are not
			// remembered as the user's width.
			if (!_isAnimatingSidebar && value.IsAbsolute)
			{
				_lastMiddleColumnWidth = value.Value;
			}
		}

		private void OnIsFlightViewChanged(bool value)
		{
			SaveAppConfig();
		}

		private void OnIsPlanViewChanged(bool value)
		{
			SaveAppConfig();
		}

		private void OnIsFirmwareViewChanged(bool value)
		{
			if (value)
			{
				// Opening the firmware view trims old flash logs down to 10 and starts loading the
				// manifest without awaiting it.
				Firmware.CleanupOldFlashLogs(10);
				_ = Firmware.EnsureManifestLoadedAsync();
			}
		}

		private void OnIsSetupViewChanged(bool value)
		{
			SaveAppConfig();
			// The motor preview is rebuilt whenever the setup view opens on the FrameType section,
			// as well as when that section is selected.
			if (value && CurrentSetupSection == "FrameType")
			{
				Setup.UpdateMotorPreview();
			}
		}

		private void OnCurrentSetupSectionChanged(string value)
		{
			SaveAppConfig();
			// Each setup section resyncs its card from current parameters when it is selected.
			// Sections not listed here need no refresh.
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

		private void OnIsSetupExpandedChanged(bool value)
		{
			SaveAppConfig();
		}

		private void OnIsConfigExpandedChanged(bool value)
		{
			SaveAppConfig();
		}

		private void OnIsParametersReadyChanged(bool value)
		{
			AiAgent?.NotifyParameterAvailabilityChanged();
		}

		private void OnSearchTextChanged(string value)
		{
			// Stop and restart timer on every keystroke for reliable debouncing
			_searchDebounceTimer?.Stop();
			_searchDebounceTimer?.Start();
		}

		private void OnGridSearchTextChanged(string value)
		{
			// Stop and restart timer on every keystroke for reliable debouncing
			_gridSearchDebounceTimer?.Stop();
			_gridSearchDebounceTimer?.Start();
		}

		private void OnSelectedGridFilterChanged(string value)
		{
			UpdateGridParameters(SelectedNode);
			SaveAppConfig();
		}

		private void OnSelectedNodeChanged(ParameterTreeNodeViewModel? value)
		{
			UpdateSelectedParameterDetails(value);
			UpdateGridParameters(value);
			// Only leaf parameters can become the grid selection. Selecting a group node clears
			// the grid selection.
			if (value != null && value.IsParameter)
			{
				SelectedGridItem = value;
			}
			else
			{
				SelectedGridItem = null;
			}
			// Per-board settings are saved only while connected to a known board, and never while
			// details are being updated from code.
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

		private void OnSelectedGridItemChanged(ParameterTreeNodeViewModel? value)
		{
			if (value != null && value.IsParameter)
			{
				UpdateSelectedParameterDetails(value);
			}
		}

		private void OnSelectedEnumOptionChanged(ParameterOption? value)
		{
			// Updating from code, or clearing the selection, must not overwrite the value text the
			// user is editing.
			if (_isUpdatingDetails || value == null)
			{
				return;
			}
			// The enum key is shown with up to four decimals and no trailing zeros. For example, 2
			// shows as "2" and 0.5 shows as "0.5".
			SelectedParamValueText = value.Key.ToString("0.####");
		}

		private void OnSelectedDroneClassChanged(string value)
		{
			OnPropertyChanged(nameof(IsMovingBaseRtkEnabled));
			// Choosing RockED1 forces GPS1_GNSS_MODE and GPS2_GNSS_MODE to 77. Moving-base RTK
			// parameters are then applied again if that option is on, because the drone class
			// decides whether it is enabled.
			if (value == "RockED1")
			{
				SetParameterDirectly("GPS1_GNSS_MODE", 77f);
				SetParameterDirectly("GPS2_GNSS_MODE", 77f);
			}
			if (IsMovingBaseRtkSelected)
			{
				ApplyMovingBaseRtkParameters();
			}
		}

		private void OnSelectedFcChanged(string value)
		{
		}

		private void OnIsMovingBaseRtkSelectedChanged(bool value)
		{
			// Moving-base parameters are applied only when the option is both selected and enabled
			// for the current drone class. The suggestions are refreshed either way.
			if (value && IsMovingBaseRtkEnabled)
			{
				ApplyMovingBaseRtkParameters();
			}
			RefreshParameterSuggestions();
		}

		private void OnBaseOffsetXChanged(float value)
		{
			if (!_isSyncingAntennaOffsets)
			{
				// The antenna offsets follow the same rules as the IMU offsets: the value is
				// divided by 100 on the way out, and no write happens while
				// _isSyncingAntennaOffsets is set. Base maps to GPS1 and Rover maps to GPS2.
				SetParameterDirectly("GPS1_POS_X", value / 100.0f);
			}
			OnPropertyChanged(nameof(BaseCanvasY));
			OnPropertyChanged(nameof(BaseOffsetDetails));
		}

		private void OnBaseOffsetYChanged(float value)
		{
			if (!_isSyncingAntennaOffsets)
			{
				SetParameterDirectly("GPS1_POS_Y", value / 100.0f);
			}
			OnPropertyChanged(nameof(BaseCanvasX));
			OnPropertyChanged(nameof(BaseSideCanvasX));
			OnPropertyChanged(nameof(BaseOffsetDetails));
		}

		private void OnBaseOffsetZChanged(float value)
		{
			if (!_isSyncingAntennaOffsets)
			{
				// The sign is flipped here the same way as for the IMU Z offset. A slider value of
				// 10 is written as GPS1_POS_Z = -0.10.
				SetParameterDirectly("GPS1_POS_Z", -value / 100.0f);
			}
			OnPropertyChanged(nameof(BaseSideCanvasY));
			OnPropertyChanged(nameof(BaseOffsetDetails));
		}

		private void OnRoverOffsetXChanged(float value)
		{
			if (!_isSyncingAntennaOffsets)
			{
				SetParameterDirectly("GPS2_POS_X", value / 100.0f);
			}
			OnPropertyChanged(nameof(RoverCanvasY));
			OnPropertyChanged(nameof(RoverOffsetDetails));
		}

		private void OnRoverOffsetYChanged(float value)
		{
			if (!_isSyncingAntennaOffsets)
			{
				SetParameterDirectly("GPS2_POS_Y", value / 100.0f);
			}
			OnPropertyChanged(nameof(RoverCanvasX));
			OnPropertyChanged(nameof(RoverSideCanvasX));
			OnPropertyChanged(nameof(RoverOffsetDetails));
		}

		private void OnRoverOffsetZChanged(float value)
		{
			if (!_isSyncingAntennaOffsets)
			{
				SetParameterDirectly("GPS2_POS_Z", -value / 100.0f);
			}
			OnPropertyChanged(nameof(RoverSideCanvasY));
			OnPropertyChanged(nameof(RoverOffsetDetails));
		}

		private void OnActiveParameterSuggestionChanged(ParameterSuggestion? value)
		{
			ApplyParameterSuggestionCommand.NotifyCanExecuteChanged();
		}

		private void OnUpdateSpeedChanged(string? value)
		{
			ApplyUpdateSpeed();
			SaveAppConfig();
		}

        [RelayCommand]
        private async Task ClearCacheAsync(CacheItemViewModel cache)
        {
            // The order here matters. Pending cache settings are saved first, then the in-memory
            // tiles are cleared, and if this is the active map its tile source is released before
            // the folder is deleted.
            if (cache == null) return;

            // Save pending cache changes before clearing/resetting
            Settings.SaveCurrentCacheSettings();

            // Determine cache path: either from ViewModel or recalculate based on current selection
            string dir = !string.IsNullOrEmpty(cache.Path) ? cache.Path : MapHelper.GetEffectiveCacheDir(Settings.MapCacheRootPath, cache.Name);
            // With no usable directory there is nothing on disk to clear, so the in-memory tile
            // cache is left as it is.
            if (string.IsNullOrEmpty(dir)) return;

            // Clear tile from memory cache (always do this for immediate visual feedback)
            MapHelper.ClearTileCache(cache.Name);
            
            // CRITICAL: If clearing the active map, dispose the FileTileSource to release file handles
            // while keeping the instance alive. This prevents a crash when the map tries to read tiles
            // after we delete them.
            bool isActiveMap = MapProviders.SelectedProvider?.Name == cache.Name;
            if (isActiveMap)
            {
                GcsX.Services.MapHelper.DisposeCurrentTileSource();
            }
            
            bool fileDeleted = false;
            bool directoryExists = Directory.Exists(dir);

            // Only try to delete the directory if it exists
            if (directoryExists)
            {
                try
                {
                    // The delete runs on the thread pool so that a large cache doesn't block the
                    // UI. If the delete throws, the entry is marked locked and its counts are left
                    // as they were.
                    await Task.Run(() => Directory.Delete(dir, true));
                    fileDeleted = true;
                }
                catch (Exception ex)
                {
                    // File deletion failed - folder is in use by another process
                    // Update UI to "Locked" state
                    cache.IsLocked = true;
                    
                    // Show error popup instead of adding to status bar
                    await OpenPopupAsync(
                        $"{Loc._("Cannot delete folder")}: {dir}\n\n{ex.Message}",
                        Loc._("Cache Deletion Error"));
                    
                    // Return early - don't reset HasCache since folder still exists
                    return;
                }
            }

            // Rescan the entire directory to get accurate info
            // This catches any scenario where files still exist after deletion attempt
            var (actualCount, actualSize) = !string.IsNullOrEmpty(dir) ? CacheScanner.GetCacheInfo(dir) : (0, 0L);
            
            // The counts come from a rescan of the disk rather than from whether the delete threw,
            // so a partial delete still reports the files that remain.
            if (actualCount == 0)
            {
                // All files cleared (or directory doesn't exist)
                cache.HasCache = false;
                cache.Count = 0;
                cache.SizeBytes = 0;
                cache.IsLocked = false; // Success - no locked files
            }
            else
            {
                // Some files remain (partially cleared) - update with actual scan results
                cache.HasCache = true;
                cache.Count = actualCount;
                cache.SizeBytes = actualSize;
                System.Diagnostics.Debug.WriteLine($"[ClearCache] Partial clear for {cache.Name}: {actualCount} files remain");
                
                // If we tried to delete but still have files, this is a lock error
                if (directoryExists)
                {
                    cache.IsLocked = true;
                    
                    // Show error popup for partial clear
                    await OpenPopupAsync(
                        $"{Loc._("Some cache files are locked and could not be deleted")}\n\n" +
                        $"{Loc._("Folder")}: {dir}\n" +
                        $"{Loc._("Remaining files")}: {actualCount} ({FormatBytes(actualSize)})",
                        Loc._("Partial Cache Deletion"));
                }
            }

        }

        [RelayCommand]
        private async Task ClearAllCachesAsync()
        {
            // Save pending cache changes
            Settings.SaveCurrentCacheSettings();
            
            // The list is built before anything is deleted. totalCount reports what was expected
            // to be removed, even if some deletes fail.
            var toClear = MapCacheItems.Where(c => c.HasCache).ToList();
            int totalCount = toClear.Sum(c => c.Count);
            
            // Dispose tile source until end - ensures file handles are released
            GcsX.Services.MapHelper.DisposeCurrentTileSource();
            
            // A failure for one cache is swallowed, and that entry keeps its old counts while the
            // loop moves on to the next cache.
            foreach (var cache in toClear)
            {
                try
                {
                    string dir = !string.IsNullOrEmpty(cache.Path) ? cache.Path : MapHelper.GetEffectiveCacheDir(Settings.MapCacheRootPath, cache.Name);
                    if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
                    {
                        await Task.Run(() => Directory.Delete(dir, true));
                    }
                    cache.HasCache = false;
                    cache.Count = 0;
                    cache.SizeBytes = 0;
                    MapHelper.ClearTileCache(cache.Name);
                }
                catch { }
            }
            
            // Notify user
            if (totalCount > 0)
            {
                StatusText = string.Format(Loc._("{0} cached tiles removed"), totalCount);
            }
            else
            {
                StatusText = Loc._("No cached tiles to remove");
            }
        }

        [RelayCommand]
        private void OpenCacheFolder()
        {
            try
            {
                string path = Settings.MapCacheRootPath;
                
                // Open the specific map folder if a row is selected
                var selected = MapCacheItems.FirstOrDefault(x => x.IsSelected);
                // The specific map folder opens only when the selected row has both a path and
                // cached files. Otherwise the root cache folder opens.
                if (selected != null && !string.IsNullOrEmpty(selected.Path) && selected.HasCache)
                {
                    path = selected.Path;
                }

                if (Directory.Exists(path))
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = path,
                        UseShellExecute = true
                    });
                }
            }
            catch { }
        }
		
        [RelayCommand]
        private void SetTheme(string? themeName)
        {
            // The checkmark flags are updated even when there is no Application.Current, so the
            // menu stays consistent with the requested theme.
            if (string.IsNullOrEmpty(themeName)) return;
            
            if (Application.Current != null)
            {
                App.SwitchTheme(themeName);
                CurrentTheme = themeName;
            }
            
            // Update theme checkmarks
            IsThemeRed = themeName == "RedTheme";
            IsThemeBlue = themeName == "BlueTheme";
            IsThemeGreen = themeName == "GreenTheme";
            IsThemePink = themeName == "PinkTheme";
            IsThemePurple = themeName == "PurpleTheme";
            IsThemeTeal = themeName == "TealTheme";
            IsThemeOrange = themeName == "OrangeTheme";
            IsThemeLime = themeName == "LimeTheme";
            IsThemeForest = themeName == "ForestTheme";
            IsThemeLightBlue = themeName == "LightBlueTheme";
            IsThemeViolet = themeName == "VioletTheme";
            IsThemeGold = themeName == "GoldTheme";
            IsThemeDark = themeName == "DarkTheme";
            IsThemeGray = themeName == "GrayTheme";
            IsThemeNavy = themeName == "NavyTheme";
            IsThemeCoral = themeName == "CoralTheme";
            IsThemeMaroon = themeName == "MaroonTheme";
            IsThemeMint = themeName == "MintTheme";
            
			SaveAppConfig();
        }

        [RelayCommand]
        private void HideStatusItem(StatusItemViewModel item)
        {
            // Core status items can never be hidden.
            if (item != null && !item.IsCore)
            {
                item.IsVisible = false;
            }
            UpdateStatusItemsLocalization();
            SaveAppConfig();
        }

        [RelayCommand]
        private void ResetStatusItems()
        {
            foreach (var item in StatusItems)
            {
                if (!item.IsCore)
                {
                    item.IsVisible = true;
                }
            }
            UpdateStatusItemsLocalization();
            SaveAppConfig();
        }

        [RelayCommand]
        private void SaveAppConfig()
        {
            // Nothing is saved while the config is loading, because the handlers above call this
            // method repeatedly as the loaded values are applied.
            if (_isConfigLoading) return;
            var config = new AppConfig
            {
                SelectedTheme = CurrentTheme,
                SelectedLanguage = Localization.Loc.Instance.CurrentLanguage,
                IsLeftPanelExpanded = IsLeftPanelExpanded,
                IsWorkspaceExpanded = IsWorkspaceExpanded,
                WorkspaceColumnWidth = _workspaceColumnWidth.IsAbsolute ? _workspaceColumnWidth.Value : _lastWorkspaceWidth,
                IsFlightView = IsFlightView,
                IsPlanView = IsPlanView,
                IsFirmwareView = IsFirmwareView,
                IsSetupView = IsSetupView,
                CurrentSetupSection = CurrentSetupSection,
                IsSetupExpanded = IsSetupExpanded,
                IsConfigExpanded = IsConfigExpanded,
                SelectedGridFilter = SelectedGridFilter,
                LastSelectedParameterPath = LastSelectedParameterPath,
                StatusItems = StatusItems.Select(s => new StatusItemState
                {
                    Key = s.Key,
                    IsVisible = s.IsVisible
                }).ToList(),
                LastConnectionSettings = new ConnectionSettings
                {
                    Port = SelectedPort,
                    Protocol = SelectedProtocol,
                    Baud = SelectedBaud,
                    ConnectionString = ConnectionString
                },
                UpdateSpeed = UpdateSpeed,
                // Persist advanced settings and state
                Protocol1Enabled = Protocol1Enabled,
                Protocol2Enabled = Protocol2Enabled,
                Protocol1DroneCANEnabled = Protocol1DroneCANEnabled,
                Protocol2DroneCANEnabled = Protocol2DroneCANEnabled,
                DroneCANNodeIdProtocol1 = DroneCANNodeIdProtocol1,
                DroneCANNodeIdProtocol2 = DroneCANNodeIdProtocol2,
                Protocol1BitrateKbps = Protocol1BitrateKbps,
                Protocol2BitrateKbps = Protocol2BitrateKbps,
                ChannelStripConfig = ChannelMapping.Exists(ChannelMapping.CurrentProfileName) ? null : Setup.ServoOutputCard?.GetCurrentChannelStripSnapshot(),
                FlightModeConfig = Setup.FlightModesCard.GetCurrentConfig(),
                ProtocolMessagesEnabled = ProtocolMessagesEnabled,
                ProtocolMessagesInterval = ProtocolMessagesInterval,
                BatteryMessagesEnabled = BatteryMessagesEnabled,
                BatteryMessagesInterval = BatteryMessagesInterval,
                TemperatureUnit = TemperatureUnit,
                SimpleMode = SimpleMode,
                AutoSaveTlog = AutoSaveTlog,
                AutoCompressLogs = AutoCompressLogs,
                IsGoogleMapsApiKeyInvalid = IsGoogleMapsApiKeyInvalid,
                LastLogDirectory = ConnectionService.LastLogDirectory,
                UnitSystem = UnitSystem,
                PanMapWithUav = PanMapWithUav,
                AiCache = AiAgent?.GetCachedState(),
                AiLogAnalyzerState = AiAgent?.GetLogAnalyzerState(),
                AiAutoSnapshot = AiAgent?.GetAutoSnapshotState()
            };
            AppConfigService.Save(config);

            // The video surface settings are pushed to the app only when the libVLC directory
            // resolves and the app instance is available. Otherwise the method stops here, after
            // the config has already been saved.
            if (!GcsX.VideoSurface.LinuxVideoLibraryLocator.TryResolveLibVlcLibDirectory(out var libDir, out _) ||
                !(Application.Current is App app))
                return;

            app.SelectedVideoSurfaceMode = VideoSurfaceModeExtensions.FromConfigString(AppConfig.VideoSurfaceMode);
            app.EnableBasicVideoViews = AppConfig.EnableBasicVideoViews;
            app.MpvLibPath = AppConfig.MpvLibPath;
            app.SyncVideoSurfaceConfig(libDir);
        }

        [RelayCommand]
        private void RefreshPorts()
        {
            RefreshPortsInternal(false);
        }

        [RelayCommand(CanExecute = nameof(CanConnect))]
        private async Task ConnectAsync()
        {
            await ConnectRespectingVideoModeAsync();
        }

        [RelayCommand(CanExecute = nameof(IsConnected))]
        private async Task DisconnectAsync()
        {
            await DisconnectRespectingVideoModeAsync();
        }

        [RelayCommand]
        private void SetLanguage(string? culture)
        {
            if (string.IsNullOrEmpty(culture)) return;
            
            var app = Application.Current as App;
            app?.SetLanguage(culture);
            
            // Notify UI that localized strings have changed
            // (Now done globally in App.SetLanguage via Loc.Instance.Refresh())
            
            // IMPORTANT: Wait for Avalonia to process template resource updates before updating ports
            // Template updates are async, so we need to let this complete first
            Avalonia.Threading.Dispatcher.UIThread.Post(() => 
            {
                UpdateStatusItemsLocalization();
                if (IsConfiguratorSummaryModeStatus)
                {
                    SetConfiguratorCloudSummaryStatus();
                }

                RefreshPorts();
                
                // Then refresh display for already selected drone
                if (DroneClasses.Count > 0)
                {
                    DroneClasses[0].Name = Loc._("Generic ArduPilot");
                }
                if (DroneClasses.Count > 1)
                {
                    DroneClasses[1].Name = Loc._("3DR Y6");
                }
                if (DroneClasses.Count > 2)
                {
                    DroneClasses[2].Name = Loc._("Quad DShot");
                }
                if (DroneClasses.Count > 3)
                {
                    DroneClasses[3].Name = Loc._("RockED1");
                }
                
                // Rebuilding the list resets the FC selection to the localized "Undefined" entry
                // at index 0.
                FcList.Clear();
                FcList.Add(Loc._("Undefined"));
                foreach (var fc in FcRepository.Instance.ListSupportedFcNames())
                {
                    FcList.Add(fc);
                }
                if (FcList.Count > 0)
                {
                    SelectedFc = FcList[0];
                }
                // Re-show last status description on language change
                if (!string.IsNullOrEmpty(StatusText))
                {
                    // Assigning the same value again raises the change notification, so the bound
                    // text is shown again after the language switch.
                    StatusText = StatusText;
                }
                
                // Save language preference after UI is stable
                SaveAppConfig();
            });
        }

        [RelayCommand]
        private async void FetchParameters()
        {
            await FetchParametersInternalAsync();
        }

        [RelayCommand]
        private async Task ShowMavlinkInspector()
        {
            IsGcsLogsVisible = true;
            IsTlogViewerVisible = false;
            IsLogPlaybackVisible = false;
            IsConsoleVisible = false;
            IsVideoVisible = false;
            await Setup.PidTuningCard.DisablePidForTuningCommand.ExecuteAsync(null);
        }

        [RelayCommand]
        private void ToggleTlogRecording()
        {
            IsTlogRecording = !IsTlogRecording;
        }

        [RelayCommand]
        private void ClearMavLinkMessages()
        {
            try
            {
                MainWindow.MessageInspectorViewModel.Messages.Clear();
                MainWindow.MessageInspectorViewModel.StatusText = "MAVLink messages cleared";
            }
            catch { }
        }

        [RelayCommand]
        private void ClearGcsLogs()
        {
            try
            {
                MainWindow.GcsLogsViewModel.Clear();
            }
            catch { }
        }

        [RelayCommand]
        private void OpenLogsFolder()
        {
            try
            {
                // A hint file in the logs root remembers the last telemetry folder. It is deleted
                // while a live folder is known, and read back when no live folder is known.
                const string telemetryHintFileName = ".gcs-telemetry";
                var logsBase = GcsX.Services.GcsPaths.LogsBase;
                Directory.CreateDirectory(logsBase);

                var targetDir = logsBase;
                var telemetryHintPath = Path.Combine(targetDir, telemetryHintFileName);

                if (TryGetCurrentTelemetryFolderName(out var currentTelemetryFolderName))
                {
                    targetDir = Path.Combine(logsBase, currentTelemetryFolderName);
                    Directory.CreateDirectory(targetDir);

                    if (File.Exists(telemetryHintPath))
                    {
                        File.Delete(telemetryHintPath);
                    }
                }
                else if (File.Exists(telemetryHintPath))
                {
                    targetDir = Path.Combine(
                        logsBase,
                        File.ReadAllText(telemetryHintPath).Trim());
                    Directory.CreateDirectory(targetDir);
                }

                // The zoom stays null when there is no map, and it is then written as an empty
                // value.
                int? mapViewZoom = null;
                if (MainWindow.Map?.Map != null)
                {
                    mapViewZoom = GcsX.Services.MapHelper.FindZoomLevel(MainWindow.Map.Map.Navigator.Viewport.Resolution);
                }

                // Write current map and video settings to .last in log folder
                try
                {
                    var lastPath = System.IO.Path.Combine(targetDir, ".last");

                    int brightness = 0, contrast = 0, saturation = 0, sharpness = 0;
                    string encoder = string.Empty;
                    // Missing video settings leave the values at 0 and the encoder empty, so the
                    // .last file is still written.
                    try
                    {
                        var gear = GcsX.Services.VideoProcessHelper.CurrentGearSnapshot;
                        brightness = gear.Brightness;
                        contrast = gear.Contrast;
                        saturation = gear.Saturation;
                        sharpness = gear.Sharpness;
                        encoder = VideoEncoderModes.DisplayName(gear.Encoder);
                    }
                    catch { }

                    var lines = new List<string>(11)
                    {
                        $"config_dir: {GcsX.Services.GcsPaths.ConfAppDirectory}",
                        $"brightness: {brightness}",
                        $"contrast: {contrast}",
                        $"saturation: {saturation}",
                        $"sharpness: {sharpness}",
                        $"encoder: {encoder}",
                        $"map_view_zoom: {(mapViewZoom?.ToString() ?? string.Empty)}",
                        $"show_track: {GcsX.Services.MapHelper.IsTrackVisible}",
                        $"center_lat_lng: {UavLatitude:F7} {UavLongitude:F7}",
                        $"map_source: {Settings.DefaultMapProvider}"
                    };

                    File.WriteAllLines(lastPath, lines);
                }
                catch { }

                ProcessStartInfo? psi = CreateOpenDirectoryProcessStart(targetDir);
                if (psi != null)
                {
                    Process.Start(psi);
                }
            }
            catch { }
        }

        /// <summary>
        /// Each platform gets its own opener. Windows receives the native path, while macOS and
        /// Linux receive forward slashes. Other platforms get null and nothing is opened.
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

            return null;
        }

        [RelayCommand]
        private void ToggleElevationProfile()
        {
            IsElevationProfileVisible = !IsElevationProfileVisible;
            if (IsElevationProfileVisible)
            {
                // Center map on UAV if known; otherwise keep current view.
                if (MainWindow.Map?.Map != null)
                {
                    bool hasGps = true;
                    try
                    {
                        // A GPS counts as present when either GPS_TYPE is set to something other
                        // than 0 or -1. If reading the parameters throws, a GPS is assumed.
                        var gps1 = GetParameterValue("GPS_TYPE");
                        var gps2 = GetParameterValue("GPS_TYPE2");
                        hasGps = (gps1 != 0 && gps1 != -1) || (gps2 != 0 && gps2 != -1);
                    }
                    catch { }

                    // A position within about 1e-7 degrees of 0,0 is treated as unknown, and the
                    // map is not moved.
                    bool hasUavPos = hasGps &&
                                     (Math.Abs(UavLatitude) > 0.0000001 ||
                                      Math.Abs(UavLongitude) > 0.0000001);

                    if (hasUavPos)
                    {
                        try { GcsX.Services.MapHelper.CenterOnLatLon(MainWindow.Map, UavLatitude, UavLongitude); } catch { }
                    }
                }
            }
        }

        [RelayCommand]
        private void AddWaypoint()
        {
            // The new waypoint goes at the map center. If the map has not been laid out yet, it
            // goes at the UAV position instead.
            if (MainWindow.Map?.Map != null && MainWindow.Map.ActualWidth > 0 && MainWindow.Map.ActualHeight > 0)
            {
                var centerScreen = new Mapsui.ScreenPosition(MainWindow.Map.ActualWidth / 2, MainWindow.Map.ActualHeight / 2);
                var worldCenter = MainWindow.Map.Map.Navigator.Viewport.ScreenToWorld(centerScreen);
                var lonLat = GcsX.Services.MapHelper.ToLonLat(worldCenter.X, worldCenter.Y);
                CreateWaypoint(lonLat.Lat, lonLat.Lon);
            }
            else
            {
                CreateWaypoint(UavLatitude, UavLongitude);
            }
        }

        [RelayCommand]
        private void DeleteWaypoint(WaypointItem? item)
        {
            if (item != null && Waypoints.Contains(item))
            {
                // Home can never be removed through this command.
                if (item.IsHome)
                {
                    SetStatusText(Loc._("Home waypoint is immutable and cannot be deleted (uncheck 'Immutable' to delete)"));
                    return;
                }
                Waypoints.Remove(item);
                UpdateMavLinkWaypoints();
                IsMissionDirty = true;
            }
        }

        [RelayCommand]
        private void ClearWaypoints()
        {
            if (Waypoints.All(w => w.IsHome))
            {
                SetStatusText(Loc._("Only Home waypoint exists"));
                return;
            }
            // Keep only Home waypoint
            var home = Waypoints.FirstOrDefault(w => w.IsHome);
            Waypoints.Clear();
            if (home != null) Waypoints.Add(home);
            
            SelectedWaypoint = null;
            UpdateMavLinkWaypoints();
            IsMissionDirty = true;
        }

        [RelayCommand]
        private void MoveWaypointUp(WaypointItem? item)
        {
            if (item == null) return;
            int idx = Waypoints.IndexOf(item);
            // Index 0 is always Home, so only index 2 and above can move up. The status text shows
            // the new 1-based position, which is the old index.
            if (idx > 1) // Index 0 is Home, Index 1 is the first movable waypoint
            {
                Waypoints.Move(idx, idx - 1);
                UpdateMavLinkWaypoints();
                SetStatusText(string.Format(Loc._("Moved {0} to position {1}"), item.DisplayName, idx));
                IsMissionDirty = true;
            }
        }

        [RelayCommand]
        private void MoveWaypointDown(WaypointItem? item)
        {
            if (item == null) return;
            int idx = Waypoints.IndexOf(item);
            // Index 0 is Home and the last item cannot move further down. The status text shows
            // the new 1-based position, idx + 2.
            if (idx > 0 && idx < Waypoints.Count - 1)
            {
                Waypoints.Move(idx, idx + 1);
                UpdateMavLinkWaypoints();
                SetStatusText(string.Format(Loc._("Moved {0} to position {1}"), item.DisplayName, idx + 2));
                IsMissionDirty = true;
            }
        }

        [RelayCommand]
        private async Task UploadMission()
        {
            if (!ConnectionService.Instance.IsConnected)
            {
                await OpenPopupAsync(Loc._("Not connected to flight controller. Connect first to upload mission."), Loc._("Not Connected"));
                return;
            }

            // Wait for heartbeat to confirm vehicle is alive (like Mission Planner)
            // IMPORTANT: Must be awaited to prevent mission upload from racing with heartbeat verification
            bool heartbeatOk = await EnsureVehicleHeartbeatAsync();
            if (!heartbeatOk)
            {
                SetStatusText(Loc._("Vehicle not detected. Check connection."));
                AiAgent?.LogSystemEvent("MissionUploadSkipped");
                return;
            }

            SetStatusText(Loc._("Preparing mission items..."));
            
            // CRITICAL: Ensure TargetSystem and TargetComponent are set before creating packets
            if (ConnectionService.Instance.TargetSystem == 0)
            {
                ConnectionService.Instance.TargetSystem = 1;
                try { AiAgent?.LogSystemEvent("TargetSystemFallback", "1"); } catch { }
            }
            if (ConnectionService.Instance.TargetComponent == 0)
            {
                ConnectionService.Instance.TargetComponent = 1;
                try { AiAgent?.LogSystemEvent("TargetComponentFallback", "1"); } catch { }
            }

            var items = new List<GcsX.Models.MissionItem>();
            // Seq numbers are assigned again from 0 in list order, so Home becomes item 0 whatever
            // its Number property says.
            uint seq = 0;
            foreach (var wp in Waypoints)
            {
                items.Add(new GcsX.Models.MissionItem
                {
                    Seq = seq++,
                    Command = MavCmd.MAV_CMD_NAV_WAYPOINT,
                    X = wp.Latitude,
                    Y = wp.Longitude,
                    Z = wp.Altitude,
                    Autocontinue = 1
                });
            }

            SetStatusText(Loc._("Transmitting mission protocol..."));
            var result = await ConnectionService.Instance.UploadMissionAsync(items);
            
            // Read back RETRY_TIMEOUT used by the mission manager to adjust timeout messaging
            int usedRetryTimeoutMs = ConnectionService.Instance.LastUsedRetryTimeoutMs;
            if (result.Success)
            {
                SetStatusText(Loc._("Mission uploaded successfully"), false);
                AiAgent?.LogSystemEvent("MissionUploadSucceeded", $"Items={items.Count}");
            }
            else
            {
                AiAgent?.LogSystemEvent("MissionUploadFailed", result.Message ?? "Unknown error");
                // More specific error messages to help debugging
                string displayMsg;
                string fallback;
                // Positive codes are the flight controller's mission result codes. Negative codes
                // are local failures: -1 timeout, -2 connection closed, -3 write failed.
                switch (result.ErrorCode)
                {
                    case 1: // Invalid action
                        displayMsg = Loc._("Mission upload rejected: Invalid waypoint. Check coordinates and counts.");
                        fallback = Loc._("Mission upload rejected: Invalid waypoint. Check coordinates and counts.");
                        break;
                    case 2: // Invalid sequence
                        displayMsg = Loc._("Mission upload rejected: Wrong sequence number.");
                        fallback = Loc._("Mission upload rejected: Wrong sequence number.");
                        break;
                    case 3: // Invalid frame
                        displayMsg = Loc._("Mission upload rejected: Invalid coordinate frame.");
                        fallback = Loc._("Mission upload rejected: Invalid coordinate frame.");
                        break;
                    case 4: // No space
                        displayMsg = Loc._("Mission upload rejected: FC memory full. Clear existing mission first.");
                        fallback = Loc._("Mission upload rejected: FC memory full. Clear existing mission first.");
                        break;
                    case 5: // Invalid param1
                        displayMsg = Loc._("Mission upload rejected: Invalid param1.");
                        fallback = Loc._("Mission upload rejected: Invalid param1.");
                        break;
                    case 6: // Invalid param2
                        displayMsg = Loc._("Mission upload rejected: Invalid param2.");
                        fallback = Loc._("Mission upload rejected: Invalid param2.");
                        break;
                    case 7: // Invalid param3
                        displayMsg = Loc._("Mission upload rejected: Invalid param3.");
                        fallback = Loc._("Mission upload rejected: Invalid param3.");
                        break;
                    case 8: // Invalid param4
                        displayMsg = Loc._("Mission upload rejected: Invalid param4.");
                        fallback = Loc._("Mission upload rejected: Invalid param4.");
                        break;
                    case 9: // Invalid X
                        displayMsg = Loc._("Mission upload rejected: Invalid X coordinate (lat).");
                        fallback = Loc._("Mission upload rejected: Invalid X coordinate (lat).");
                        break;
                    case 10: // Invalid Y
                        displayMsg = Loc._("Mission upload rejected: Invalid Y coordinate (lon).");
                        fallback = Loc._("Mission upload rejected: Invalid Y coordinate (lon).");
                        break;
                    case 11: // Invalid Z
                        displayMsg = Loc._("Mission upload rejected: Invalid Z (altitude).");
                        fallback = Loc._("Mission upload rejected: Invalid Z (altitude).");
                        break;
                    case 12: // Invalid seq
                        displayMsg = Loc._("Mission upload rejected: Invalid sequence.");
                        fallback = Loc._("Mission upload rejected: Invalid sequence.");
                        break;
                    case 13: // Denied
                        displayMsg = Loc._("Mission upload rejected: FC denied access. Try disarming FC first.");
                        fallback = Loc._("Mission upload rejected: FC denied access. Try disarming FC first.");
                        break;
                    case 14: // Operation Cancelled
                        displayMsg = Loc._("Mission upload cancelled by pilot.");
                        fallback = Loc._("Mission upload cancelled by pilot.");
                        break;
                    case 15: // Other
                        displayMsg = Loc._("Mission upload rejected: Unknown FC error.");
                        fallback = Loc._("Mission upload rejected: Unknown FC error.");
                        break;
                    case -1: // Timeout - add RETRY_TIMEOUT info
                        displayMsg = string.Format(Loc._("Upload timed out after retries; retry timeout={0}ms"), usedRetryTimeoutMs);
                        fallback = $"Upload timed out after retries; retry timeout={usedRetryTimeoutMs}ms";
                        break;
                    case -2: // Connection closed
                        displayMsg = Loc._("Connection lost during upload. Check UDP/Serial link.");
                        fallback = Loc._("Connection lost during upload. Check UDP/Serial link.");
                        break;
                    case -3: // Write failed
                        displayMsg = Loc._("Write failed. Check link.");
                        fallback = Loc._("Write failed. Check link.");
                        break;
                    default: // Other errors
                        // Any other message passes through MaskSecretsForMissionStatus before it
                        // is shown.
                        var safeMessage = MaskSecretsForMissionStatus(result.Message);
                        if (!string.IsNullOrEmpty(safeMessage))
                        {
                            displayMsg = safeMessage;
                            fallback = safeMessage;
                        }
                        else
                        {
                            displayMsg = Loc._("Unknown error");
                            fallback = Loc._("Unknown error");
                        }
                        break;
                }
                await OpenPopupAsync(string.Format(Loc._("Mission Upload Failed: {0}"), displayMsg), Loc._("Mission Upload Failed"));
            }
        }

        [RelayCommand]
        private async Task DownloadMission()
        {
            if (!ConnectionService.Instance.IsConnected)
            {
                SetStatusText(Loc._("Not connected!"));
                return;
            }

            // Any existing non-Home waypoint, or unsaved edits, triggers the choice prompt.
            // Secondary uploads the current plan instead of downloading, and None aborts.
            bool hasExistingMissionWork = IsMissionDirty || Waypoints.Any(w => !w.IsHome);
            if (hasExistingMissionWork)
            {
                try
                {
                    // PrimaryButtonText = Download & Overwrite (index 0, green)
                    // Secondary = Upload & Overwrite (index 1, blue)
                    var result = await MissionCloudSync.PromptMissionActionAsync(
                        this,
                        AiAgent?.Context,
                        isDownload: true,
                        existingMissionWorkDetected: true);

                    if (result == ContentDialogResult.None || result == ContentDialogResult.Secondary)
                    {
                        if (result == ContentDialogResult.Secondary)
                        {
                            await UploadMission();
                        }

                        return;
                    }
                }
                catch
                {
                    return;
                }
            }

            SetStatusText(Loc._("Downloading mission..."));
            
            // Download and wait for response
            var result2 = await ConnectionService.Instance.DownloadMissionAsync();
            
            if (result2.Success)
            {
                Waypoints.Clear();
                
                // Mission Planner always includes Home (seq 0) - we'll replace it with FC's Home
                double homeLat = 0, homeLon = 0, homeAlt = 0;
                bool hasFcHome = false;
                
                // Find FC's Home position first (seq 0, MAV_CMD_NAV_WAYPOINT with current=1)
                foreach (var item in result2.Items)
                {
                    // Downloaded coordinates are integers scaled by 1e7. For example, 473977420
                    // becomes 47.397742.
                    if (item.Seq == 0 && item.Command == MavCmd.MAV_CMD_NAV_WAYPOINT)
                    {
                        // This is FC's Home - convert from MAVLink integer to double (divide by 1e7)
                        homeLat = item.X / 1e7;
                        homeLon = item.Y / 1e7;
                        homeAlt = item.Z;
                        hasFcHome = true;
                        break;
                    }
                }
                
                // Seq 0 is never added as a normal waypoint, and only NAV_WAYPOINT items are kept,
                // so other commands are dropped from the list.
                foreach (var item in result2.Items)
                {
                    // Skip Home waypoint (seq 0) - always replaced with FC's Home
                    if (item.Seq == 0)
                    {
                        continue;
                    }
                    
                    // Only add NAV waypoints (others are downloaded but not displayed)
                    if (item.Command == MavCmd.MAV_CMD_NAV_WAYPOINT)
                    {
                        Waypoints.Add(new WaypointItem
                        {
                            Number = (int)item.Seq, // Preserve original Seq (1, 2, 3, ...)
                            Latitude = item.X / 1e7, // Convert from MAVLink integer to double
                            Longitude = item.Y / 1e7,
                            Altitude = item.Z,
                            IsImmutable = item.Seq == 0
                        });
                    }
                }
                
                // Always create Home waypoint at top (seq 0) - use FC's Home if available
                var homeWp = new WaypointItem
                {
                    IsHome = true,
                    IsImmutable = true,
                    HomeMissing = false
                };
                
                // When no Home is received from the FC, the map center is used, or 0,0 if there is
                // no map. Home altitude is always 0.
                if (hasFcHome)
                {
                    // Use FC's Home position
                    homeWp.Latitude = homeLat;
                    homeWp.Longitude = homeLon;
                    homeWp.Altitude = 0; // MAVLink spec: Home waypoint always has Alt = 0
                }
                else
                {
                    // Use current map center as Home
                    if (MainWindow.Map?.Map != null && MainWindow.Map.ActualWidth > 0 && MainWindow.Map.ActualHeight > 0)
                    {
                        var centerScreen = new Mapsui.ScreenPosition(MainWindow.Map.ActualWidth / 2, MainWindow.Map.ActualHeight / 2);
                        var worldCenter = MainWindow.Map.Map.Navigator.Viewport.ScreenToWorld(centerScreen);
                        var (centerLon, centerLat) = GcsX.Services.MapHelper.ToLonLat(worldCenter.X, worldCenter.Y);
                        homeWp.Latitude = centerLat;
                        homeWp.Longitude = centerLon;
                        homeWp.Altitude = 0; // MAVLink spec: Home waypoint always has Alt = 0
                    }
                    else
                    {
                        homeWp.Latitude = 0;
                        homeWp.Longitude = 0;
                        homeWp.Altitude = 0; // MAVLink spec: Home waypoint always has Alt = 0
                    }
                }
                
                // Add Home waypoint at the beginning
                Waypoints.Insert(0, homeWp);
                
                SelectedWaypoint = null;
                
                SetStatusText(string.Format(Loc._("Mission downloaded: {0} waypoints"), Waypoints.Count));
                UpdateMavLinkWaypoints();
                IsMissionDirty = false;
                // Subscribe property changes to mark mission as dirty when edited
                SubscribeWaypointsChanges();
            }
            else
            {
                // More specific error messages to help debugging
                string errorMsg;
                switch (result2.ErrorCode)
                {
                    case 13: // MAV_MISSION_DENIED - Mission Planner: rejectOrJustReturnFalse()
                        errorMsg = Loc._("Mission download rejected: FC denied access. Try disarming FC first.");
                        break;
                    case -1: // Mission Planner: returnFalseOrThrowIfFalse(seq == -1)
                        errorMsg = Loc._("Mission download timeout: FC didn't reply within retries.");
                        break;
                    case -5: // Mission Planner: MAVInterface_TIMEOUT with condition count != readcount
                        errorMsg = Loc._("Mission download stopped: FC returned fewer items than promised (mission might have changed).");
                        break;
                    // A count mismatch is still treated as a success if any items arrived. The
                    // list is rebuilt the same way as in the success path, and the method returns
                    // without showing the failure popup.
                    case -7: // Count mismatch fallback - try to return partial data with warning
                        errorMsg = Loc._("Mission download count mismatch: Got more items than advertised. Attempting to use received data.");
                        // Return partial data as successful - this helps when FC sends duplicate items
                        Waypoints.Clear();
                        try
                        {
                            if (result2.Items.Count > 0)
                            {
                                // Parse items from result
                                double homeLat = 0, homeLon = 0, homeAlt = 0;
                                bool hasFcHome = false;

                                // Find FC's Home position first (seq 0)
                                foreach (var item in result2.Items)
                                {
                                    if (item.Seq == 0 && item.Command == MavCmd.MAV_CMD_NAV_WAYPOINT)
                                    {
                                        homeLat = item.X / 1e7;
                                        homeLon = item.Y / 1e7;
                                        homeAlt = item.Z;
                                        hasFcHome = true;
                                        break;
                                    }
                                }

                                // Add waypoints (skip seq 0, already handled as Home)
                                foreach (var item in result2.Items)
                                {
                                    if (item.Seq == 0) continue;

                                    if (item.Command == MavCmd.MAV_CMD_NAV_WAYPOINT)
                                    {
                                        Waypoints.Add(new WaypointItem
                                        {
                                            Number = (int)item.Seq,
                                            Latitude = item.X / 1e7,
                                            Longitude = item.Y / 1e7,
                                            Altitude = item.Z,
                                            IsImmutable = item.Seq == 0
                                        });
                                    }
                                }

                                // Create Home waypoint
                                var homeWp = new WaypointItem
                                {
                                    IsHome = true,
                                    IsImmutable = true,
                                    HomeMissing = false
                                };

                                if (hasFcHome)
                                {
                                    homeWp.Latitude = homeLat;
                                    homeWp.Longitude = homeLon;
                                    homeWp.Altitude = 0;
                                }
                                else
                                {
                                    if (MainWindow.Map?.Map != null && MainWindow.Map.ActualWidth > 0 && MainWindow.Map.ActualHeight > 0)
                                    {
                                        var centerScreen = new Mapsui.ScreenPosition(MainWindow.Map.ActualWidth / 2, MainWindow.Map.ActualHeight / 2);
                                        var worldCenter = MainWindow.Map.Map.Navigator.Viewport.ScreenToWorld(centerScreen);
                                        var (centerLon, centerLat) = GcsX.Services.MapHelper.ToLonLat(worldCenter.X, worldCenter.Y);
                                        homeWp.Latitude = centerLat;
                                        homeWp.Longitude = centerLon;
                                        homeWp.Altitude = 0;
                                    }
                                    else
                                    {
                                        homeWp.Latitude = 0;
                                        homeWp.Longitude = 0;
                                        homeWp.Altitude = 0;
                                    }
                                }

                                Waypoints.Insert(0, homeWp);
                                SelectedWaypoint = null;
                                UpdateMavLinkWaypoints();
                                IsMissionDirty = false;
                                
                                // Subscribe property changes to mark mission as dirty when edited
                                SubscribeWaypointsChanges();
                                
                                // RETURN SUCCESS with partial data - user can use this and try again later
                                SetStatusText(string.Format(Loc._("Mission partially received: {0} waypoints (FC may have sent duplicates)"), Waypoints.Count - 1));
                                
                                // Show warning but don't treat as failure
                                _ = OpenPopupAsync(
                                    string.Format(Loc._("Mission download had count mismatch.\n\nReceived {0} waypoints but FC advertised fewer.\n\nThe mission may have been updated during download.\nYou can use the current waypoints and verify the mission."),
                                    Waypoints.Count - 1),
                                    Loc._("Partial Mission Received"));
                                
                                AiAgent?.LogSystemEvent("MissionDownloadPartialSuccess", $"waypointsReceived={Waypoints.Count - 1}");
                                return; // Exit early - partial success
                            }
                        }
                        catch { }
                        // If the mismatch produced no items, or rebuilding them threw, the list
                        // has already been cleared and the failure popup is shown.
                        break;
                    case -3: // Mission denied without explicit error
                        errorMsg = Loc._("Mission download denied (no explicit reason). Try disarming FC first.");
                        break;
                    default: // Other errors
                        errorMsg = Loc._("Mission download failed");
                        break;
                }
                await OpenPopupAsync(string.Format(Loc._("Mission Download Failed: {0}"), errorMsg), Loc._("Mission Download Failed"));
            }
        }

        [RelayCommand]
        private async Task LoadWaypointsFromFile()
        {
            if (StorageProvider == null && MainWindow?.StorageProvider != null)
            {
                StorageProvider = MainWindow.StorageProvider;
            }

            if (StorageProvider == null)
            {
                SetStatusText(Loc._("Storage provider not available."));
                return;
            }

            var fileTypes = new global::Avalonia.Platform.Storage.FilePickerFileType[]
            {
                new global::Avalonia.Platform.Storage.FilePickerFileType(Loc._("Mission or Log files"))
                {
                    Patterns = new[] { "*.mission", "*.waypoints", "*.txt", "*.tlog", "*.*" }
                }
            };

            var result = await StorageProvider.OpenFilePickerAsync(new global::Avalonia.Platform.Storage.FilePickerOpenOptions
            {
                Title = Loc._("Load Mission or Log File"),
                FileTypeFilter = fileTypes,
                AllowMultiple = false
            });

            if (result != null && result.Count > 0)
            {
                var file = result[0];
                string path = file.Path.LocalPath;
                string ext = Path.GetExtension(path).ToLower();

                try
                {
                    var incomingWaypoints = new List<WaypointItem>();
                    if (ext == ".mission" || ext == ".waypoints" || ext == ".txt")
                    {
                        // Unlike a download, file coordinates are used as stored, with no 1e7
                        // scaling.
                        var (_, missionItems) = await Task.Run(() => MissionSerializer.ReadMission(path));
                        
                        double homeLat = 0, homeLon = 0;
                        bool foundHome = false;

                        foreach (var item in missionItems)
                        {
                            if (item.Seq == 0)
                            {
                                homeLat = item.X;
                                homeLon = item.Y;
                                foundHome = true;
                                break;
                            }
                        }

                        // If the file has no seq 0, Home is placed at the map center, or at 0,0 if
                        // the map isn't ready.
                        if (!foundHome)
                        {
                            if (MainWindow.Map?.Map != null && MainWindow.Map.ActualWidth > 0 && MainWindow.Map.ActualHeight > 0)
                            {
                                var centerScreen = new Mapsui.ScreenPosition(MainWindow.Map.ActualWidth / 2, MainWindow.Map.ActualHeight / 2);
                                var worldCenter = MainWindow.Map.Map.Navigator.Viewport.ScreenToWorld(centerScreen);
                                var (lon, lat) = GcsX.Services.MapHelper.ToLonLat(worldCenter.X, worldCenter.Y);
                                homeLat = lat;
                                homeLon = lon;
                            }
                        }

                        // Always add Home waypoint
                        var homeWp = new WaypointItem
                        {
                            IsHome = true,
                            IsImmutable = true,
                            Latitude = homeLat,
                            Longitude = homeLon,
                            HomeMissing = false
                        };
                        incomingWaypoints.Add(homeWp);

                        foreach (var item in missionItems)
                        {
                            if (item.Seq == 0) continue;
                            if (item.Command == MavCmd.MAV_CMD_NAV_WAYPOINT)
                            {
                                incomingWaypoints.Add(new WaypointItem { Number = (int)item.Seq, Annotation = item.Annotation, Latitude = item.X, Longitude = item.Y, Altitude = item.Z, IsImmutable = item.Seq == 0 });
                            }
                        }
                    }

                    // Other extensions, such as .tlog, produce no waypoints here, and the current
                    // mission is then left untouched.
                    if (incomingWaypoints.Count > 0)
                    {
                        Waypoints.Clear();
                        foreach (var wp in incomingWaypoints) Waypoints.Add(wp);
                        IsMissionDirty = false;
                        SubscribeWaypointsChanges();
                        UpdateMavLinkWaypoints();
                        SetStatusText(string.Format(Loc._("Loaded {0}"), file.Name));
                    }
                    else
                    {
                        SetStatusText(Loc._("No waypoints found in file."));
                    }
                }
                catch (Exception ex)
                {
                    SetStatusText(string.Format(Loc._("Error loading file: {0}"), ex.Message));
                }
            }
        }

        [RelayCommand]
        private async Task SaveWaypointsToFile()
        {
            if (Waypoints.Count == 0)
            {
                SetStatusText(Loc._("No waypoints to save."));
                return;
            }
            
            SaveWaypointsOrMissionItemsToFile(Waypoints.ToList());
        }

        private async void SaveWaypointsOrMissionItemsToFile(List<WaypointItem> waypointsToSave)
        {
            // Ensure StorageProvider is available
            if (StorageProvider == null && MainWindow?.StorageProvider != null)
            {
                StorageProvider = MainWindow.StorageProvider;
            }

            if (StorageProvider == null)
            {
                SetStatusText(Loc._("Storage provider not available."));
                return;
            }

            var fileTypes = new FilePickerFileType[]
            {
                new(Loc._("Mission files (*.mission)"))
                {
                    Patterns = new[] { "*.mission" }
                },
                new(Loc._("Text files (*.txt)"))
                {
                    Patterns = new[] { "*.txt" }
                },
                new(Loc._("All files (*.*)"))
                {
                    Patterns = new[] { "*.*" }
                }
            };

            var result = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = Loc._("Save Waypoints"),
                FileTypeChoices = fileTypes,
                DefaultExtension = "mission"
            });

            if (result != null)
            {
                var filePath = result.Path.LocalPath;
                
                try
                {
                    var missionItemsToSave = new List<GcsX.Models.MissionItem>();
                    
                    int seq = 0;
                    foreach (var wp in waypointsToSave)
                    {
                        // The first item is forced to be Home. Seq comes from each waypoint's
                        // Number, not from its position in the list.
                        if (seq == 0) wp.IsHome = true;
                        
                        missionItemsToSave.Add(new GcsX.Models.MissionItem
                        {
                            Seq = (uint)wp.Number,
                            Command = MavCmd.MAV_CMD_NAV_WAYPOINT,
                            X = wp.Latitude,
                            Y = wp.Longitude,
                            Z = wp.Altitude,
                            Annotation = wp.Annotation
                        });
                        seq++;
                    }
                    
                    GcsX.Models.MissionSerializer.WriteMission(filePath, missionItemsToSave);
                    SetStatusText(string.Format(Loc._("Waypoints saved to {0}"), Path.GetFileName(filePath)));
                }
                catch (Exception ex)
                {
                    SetStatusText(result.Path.LocalPath + $": {ex.Message}");
                }
            }
            else
            {
                SetStatusText(Loc._("Save waypoint list from file canceled."));
            }
        }

        [RelayCommand]
        private async void ReverseMission()
        {
            if (Waypoints.Any(w => !w.IsHome))
            {
                var result = await OpenPopupAsync(
                    Loc._("This will reverse all waypoints except Home. Continue?"), 
                    Loc._("Reverse Mission"), 
                    true, 
                    Loc._("Reverse"));
                
                if (result == ContentDialogResult.Primary)
                {
                    try
                    {
                        // The non-Home waypoints are rebuilt as new items and numbered from 1 in
                        // reversed order. Home is rebuilt as item 0 with altitude 0.
                        var nonHomeWaypoints = Waypoints.Where(w => !w.IsHome).Reverse().ToList();
                        var numberedWaypoints = new List<WaypointItem>();
                        int expectedNumber = 1;
                        
                        foreach (var waypoint in nonHomeWaypoints)
                        {
                            numberedWaypoints.Add(new WaypointItem
                            {
                                Number = expectedNumber,
                                Annotation = waypoint.Annotation,
                                Latitude = waypoint.Latitude,
                                Longitude = waypoint.Longitude,
                                Altitude = waypoint.Altitude,
                                IsHome = false,
                                IsImmutable = false,
                                IsMirrored = false,
                                IsIgnored = waypoint.IsIgnored,
                                HideAnnotation = waypoint.HideAnnotation,
                                IsAnnotationBold = waypoint.IsAnnotationBold,
                                IsAnnotationBackgroundVisible = waypoint.IsAnnotationBackgroundVisible,
                                AnnotationColor = waypoint.AnnotationColor,
                                HomeMissing = waypoint.HomeMissing
                            });
                            expectedNumber++;
                        }
                        
                        var homeWp = Waypoints.FirstOrDefault(w => w.IsHome);
                        if (homeWp != null)
                        {
                            numberedWaypoints.Insert(0, new WaypointItem
                            {
                                Number = 0,
                                Annotation = homeWp.Annotation,
                                Latitude = homeWp.Latitude,
                                Longitude = homeWp.Longitude,
                                Altitude = 0,
                                IsHome = true,
                                IsImmutable = true,
                                IsMirrored = false,
                                IsIgnored = homeWp.IsIgnored,
                                HideAnnotation = homeWp.HideAnnotation,
                                IsAnnotationBold = homeWp.IsAnnotationBold,
                                IsAnnotationBackgroundVisible = homeWp.IsAnnotationBackgroundVisible,
                                AnnotationColor = homeWp.AnnotationColor,
                                HomeMissing = false
                            });
                        }
                        
                        Waypoints.Clear();
                        foreach (var wp in numberedWaypoints)
                        {
                            Waypoints.Add(wp);
                        }
                        
                        UpdateMavLinkWaypoints();
                        SelectedWaypoint = null;
                        IsMissionDirty = true;
                        
                        SetStatusText(Loc._("Mission reversed successfully"));
                    }
                    catch (Exception ex)
                    {
                        SetStatusText(string.Format(Loc._("Error reversing mission: {0}"), ex.Message));
                    }
                }
            }
            else
            {
                SetStatusText(Loc._("No non-Home waypoints to reverse."));
            }
        }

        [RelayCommand]
        private async void BatchSetAltitude(object? parameter)
        {
            var altitudeStr = parameter?.ToString();
            if (string.IsNullOrEmpty(altitudeStr)) return;
            if (!double.TryParse(altitudeStr, NumberStyles.Float, CultureInfo.InvariantCulture, out var altitude)) return;

            // If only Home exists, ask just "All" question
            int selectedCount = Waypoints.Count(w => (IsMultipleWorkspaceWaypointsSelected && w.IsSelected) || w == SelectedWaypoint);
            // This is the Home-only case: nothing is selected and no non-Home waypoints exist.
            bool isHomeOnlyCase = !IsMultipleWorkspaceWaypointsSelected && selectedCount == 0 && Waypoints.Count(w => !w.IsHome) == 0 && Waypoints.Any(w => w.IsHome);

            if (isHomeOnlyCase)
            {
                var resultHome = await OpenPopupAsync(
                    Loc._("Do you want to set the Home waypoint altitude?"), 
                    Loc._("Batch Set Altitude"), 
                    true, 
                    Loc._("Set Home"));

                if (resultHome == ContentDialogResult.Primary)
                {
                    try
                    {
                        var homeWp = Waypoints.FirstOrDefault(w => w.IsHome);
                        if (homeWp != null)
                        {
                            // Home altitude is always set to 0 here, whatever value was entered.
                            homeWp.Altitude = 0.0;
                        }
                    }
                    catch (Exception ex)
                    {
                        SetStatusText(string.Format(Loc._("Error setting altitude: {0}"), ex.Message));
                    }
                }
                return; // Stop here if only Home exists
            }

            var resultAll = await OpenPopupAsync(
                Loc._("Do you want to set altitude for all waypoints? (No for only selected)"), 
                Loc._("Batch Set Altitude"), 
                true, 
                Loc._("All"), 
                true, 
                Loc._("Selected"));

            if (resultAll == ContentDialogResult.None)
            {
                // User clicked X or Escape
                return;
            }

            bool applyToAll = (resultAll == ContentDialogResult.Primary);
            try
            {
                var targetWaypoints = applyToAll ? Waypoints.ToList() : Waypoints.Where(w => (IsMultipleWorkspaceWaypointsSelected && w.IsSelected) || w == SelectedWaypoint).ToList();
                // For "All", the MAVLink list is refreshed before the altitudes change. For
                // "Selected", it is not refreshed at all.
                if (applyToAll) UpdateMavLinkWaypoints();
                foreach (var waypoint in targetWaypoints)
                {
                    // The entered value is divided by 100, so an input of 5000 gives 50. Home
                    // always gets 0.
                    waypoint.Altitude = waypoint.IsHome ? 0.0 : altitude/100.0;
                }
                IsMissionDirty = true;
            }
            catch (Exception ex)
            {
                SetStatusText(string.Format(Loc._("Error setting altitude: {0}"), ex.Message));
            }
        }

        [RelayCommand]
        private async void BatchSetFrame(string? frameStr)
        {
            if (string.IsNullOrEmpty(frameStr)) return;

            int selectedCount = Waypoints.Count(w => (IsMultipleWorkspaceWaypointsSelected && w.IsSelected) || w == SelectedWaypoint);
            bool isHomeOnlyCase = !IsMultipleWorkspaceWaypointsSelected && selectedCount == 0 && Waypoints.Count(w => !w.IsHome) == 0 && Waypoints.Any(w => w.IsHome);
            
            if (isHomeOnlyCase)
            {
                var resultHome = await OpenPopupAsync(
                    Loc._("Do you want to set the frame for the Home waypoint?"), 
                    Loc._("Batch Set Frame"), 
                    true, 
                    Loc._("Set Home"));

                if (resultHome == ContentDialogResult.Primary)
                {
                    try
                    {
                        var homeWp = Waypoints.FirstOrDefault(w => w.IsHome);
                        if (homeWp != null)
                        {
                            homeWp.Frame = frameStr;
                        }
                    }
                    catch (Exception ex)
                    {
                        SetStatusText(string.Format(Loc._("Error setting frame: {0}"), ex.Message));
                    }
                }
                return;
            }

            var resultAll = await OpenPopupAsync(
                Loc._("Do you want to set frame for all waypoints? (No for only selected)"), 
                Loc._("Batch Set Frame"), 
                true, 
                Loc._("All"), 
                true, 
                Loc._("Selected"));

            if (resultAll == ContentDialogResult.None)
            {
                return;
            }

            bool applyToAll = (resultAll == ContentDialogResult.Primary);
            try
            {
                var targetWaypoints = applyToAll ? Waypoints.ToList() : Waypoints.Where(w => (IsMultipleWorkspaceWaypointsSelected && w.IsSelected) || w == SelectedWaypoint).ToList();
                foreach (var waypoint in targetWaypoints)
                {
                    waypoint.Frame = frameStr;
                }
                IsMissionDirty = true;
            }
            catch (Exception ex)
            {
                SetStatusText(string.Format(Loc._("Error setting frame: {0}"), ex.Message));
            }
        }
    }
}
