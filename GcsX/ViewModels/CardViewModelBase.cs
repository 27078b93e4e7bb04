/*
 * Base for setting cards that follow a shared MainViewModel's connection and parameter state.
 * Derived cards create TrackableProperty values through RegisterTrackable, and the base keeps them
 * so it can report dirtiness and commit, roll back or reset them as a group. InitializeSync runs
 * OnSyncFromParameters once per connection, and only while connected with parameters ready. A
 * disconnect resets every trackable to its registration value and clears the synced flag, so the
 * next InitializeSync syncs again. Expanding or collapsing the card calls OnActivated or
 * OnDeactivated.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Timers;
using GcsX.Utils;

namespace GcsX.ViewModels
{
    public abstract class CardViewModelBase : ViewModelBase
    {
        public MainViewModel MainViewModel { get; }

        public bool IsConnected => MainViewModel.IsConnected;

        private bool _hasSynced;

        /// <summary>
        /// True if any registered trackable is dirty; a card with no registered trackables is never
        /// dirty.
        /// </summary>
        public virtual bool IsCardDirty => _trackables.Any(t => t.IsDirty);
        public bool IsCardSynced => _hasSynced;
        /// <summary>
        /// Depends on three values, so notifications for it are raised both from the MainViewModel
        /// handler and from InitializeSync.
        /// </summary>
        public bool IsCardReady => MainViewModel.IsConnected && MainViewModel.IsParametersReady && _hasSynced;

        private bool _isCardExpanded;

        public virtual string Title => string.Empty;
        public virtual string Description => string.Empty;
        public virtual string Icon => string.Empty;

        public bool IsCardExpanded
        {
            get => _isCardExpanded;
            set
            {
                // The hooks run only on a real change, because SetProperty returns false when the
                // value is the same.
                if (SetProperty(ref _isCardExpanded, value))
                {
                    if (value)
                    {
                        OnActivated();
                    }
                    else
                    {
                        OnDeactivated();
                    }
                }
            }
        }

        protected virtual void OnActivated() { }
        protected virtual void OnDeactivated() { }

        protected readonly List<ITrackableProperty> _trackables = new();
        private readonly List<Action> _trackableResets = new();

        protected CardViewModelBase(MainViewModel mainViewModel)
        {
            MainViewModel = mainViewModel;

            // Connection and readiness are computed from MainViewModel, so this handler re-raises
            // them for the card's own bindings.
            MainViewModel.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(MainViewModel.IsConnected))
                {
                    if (!MainViewModel.IsConnected)
                    {
                        // Trackables return to their registration values, and clearing the flag
                        // lets InitializeSync run again on the next connection.
                        ResetTrackables();
                        _hasSynced = false;
                    }
                    OnPropertyChanged(nameof(IsConnected));
                    OnPropertyChanged(nameof(IsCardSynced));
                    OnPropertyChanged(nameof(IsCardReady));
                }
                else if (e.PropertyName == nameof(MainViewModel.IsParametersReady))
                {
                    OnPropertyChanged(nameof(IsCardReady));
                }
            };
        }

        public void InitializeSync()
        {
            // Repeat calls do nothing until a disconnect clears the flag.
            if (_hasSynced) return;
            // Returns without setting the flag, so a call made too early can be repeated once the
            // connection and parameters are ready.
            if (!MainViewModel.IsConnected || !MainViewModel.IsParametersReady) return;

            OnSyncFromParameters();
            _hasSynced = true;
            OnPropertyChanged(nameof(IsCardSynced));
            OnPropertyChanged(nameof(IsCardReady));
        }

        protected virtual void OnSyncFromParameters() { }

        public void CommitTrackables()
        {
            foreach (var trackable in _trackables)
            {
                trackable.Commit();
            }
            // IsCardDirty is raised once after the whole loop, not once per trackable.
            OnPropertyChanged(nameof(IsCardDirty));
        }

        public void RollbackTrackables()
        {
            foreach (var trackable in _trackables)
            {
                trackable.Rollback();
            }
            OnPropertyChanged(nameof(IsCardDirty));
        }

        protected void ResetTrackables()
        {
            foreach (var resetAction in _trackableResets)
            {
                resetAction();
            }
            // An empty property name signals that every property may have changed, since a reset
            // can touch any bound value.
            OnPropertyChanged(string.Empty);
        }

        // Helper untuk registrasi trackable
        protected TrackableProperty<T> RegisterTrackable<T>(T initialValue)
        {
            var prop = new TrackableProperty<T>(initialValue);
            prop.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(TrackableProperty<T>.IsDirty))
                {
                    OnPropertyChanged(nameof(IsCardDirty));
                }
            };
            // Each trackable gets a matching reset action that captures the initialValue given
            // here, so ResetTrackables restores that value, not the last committed one.
            _trackables.Add(prop);

            // Simpan aksi reset lokal sesuai nilai awal
            _trackableResets.Add(() =>
            {
                prop.Reset(initialValue);
            });

            return prop;
        }
    }
}
