using System;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.Input;

namespace GcsX.ViewModels
{
    /// <summary>
    /// Lists the sensor device IDs the vehicle reports (COMPASS_DEV_ID*, BARO*_DEVID, ARSPD*_DEVID,
    /// INS_ACC*_ID / INS_GYR*_ID …) and decodes each into bus type, bus, address and device type.
    /// </summary>
    public partial class HardwareIdCardViewModel : CardViewModelBase
    {
        public override string Title => "Hardware IDs";
        public override string Description => "Sensors the autopilot detected, decoded from their device ID parameters.";
        public override string Icon => "🆔";

        // Names the card view binds for its header.
        public string LocCardHardwareIDs => Title;
        public string LocCardHardwareIDsDescription => Description;
        public string CardIcon => Icon;

        /// <summary>Rows for the IDs that are set (an ID of 0 is an empty sensor slot).</summary>
        public ObservableCollection<HardwareIdRow> HardwareIdFiltered { get; } = new();

        public HardwareIdCardViewModel(MainViewModel mainViewModel)
            : base(mainViewModel)
        {
        }

        protected override void OnActivated()
        {
            base.OnActivated();
            RefreshHardwareIds();
        }

        [RelayCommand]
        private void Refresh() => RefreshHardwareIds();

        /// <summary>Rebuilds the rows from the parameters received so far.</summary>
        public void RefreshHardwareIds()
        {
            var rows = MainViewModel.Parameters
                .Where(p => HardwareIdRow.IsDeviceIdParam(p.Key) && p.Value != 0)
                .OrderBy(p => p.Key, StringComparer.Ordinal)
                .Select(p => HardwareIdRow.Decode(p.Key, (uint)(int)p.Value))
                .ToList();
            HardwareIdFiltered.Clear();
            foreach (var row in rows) HardwareIdFiltered.Add(row);
        }
    }
}
