/*
 * Edits a start and end temperature plus a date, storing them as strings through
 * ISecureStorageService. The constructor loads stored values, the UI edits the bound properties,
 * and SaveTemperature or the clear commands write back or delete keys. Closing is signalled by a
 * ClosePopupMessage whose result is true only when both temperatures are set.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using DrariTro.Messages;
using DrariTro.Service;

namespace DrariTro.ViewModel
{
    public partial class TemperaturePopupViewModel : BaseViewModel
    {
        private readonly ISecureStorageService secureStorageService;

        [ObservableProperty] private int? startTemperature;

        [ObservableProperty] private int? endTemperature;

        private string startTempKey = "StartTemperature";
        private string endTempKey = "EndTemperature";
        private string temperatureDateKey = "TemperatureDate";
        [ObservableProperty] private DateTime temperatureDate;

        public TemperaturePopupViewModel(ISecureStorageService secureStorageService)
        {
            this.secureStorageService = secureStorageService;
            // Blocks until LoadData finishes, so the properties hold stored values before the
            // constructor returns.
            Task.Run(async () => await LoadData()).Wait();
        }

        [RelayCommand]
        private async Task SaveTemperature()
        {   
                // An empty start temperature removes its key but leaves any stored date; a set one
                // also stores the date as dd/MM/yyyy in the invariant culture, the format LoadData
                // parses.
                if (!StartTemperature.HasValue)
                    secureStorageService.Delete(startTempKey);
                else
                 {
                    await secureStorageService.Save(startTempKey, StartTemperature.ToString()!);
                    await secureStorageService.Save(temperatureDateKey, TemperatureDate.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture));
                 }
                if (EndTemperature.ToString() == "" || !EndTemperature.HasValue)
                    secureStorageService.Delete(endTempKey);
                else
                    await secureStorageService.Save(endTempKey, EndTemperature.ToString()!);

                // Start 36 with an empty end saves 36, deletes the end key and closes with false.
                if (!StartTemperature.HasValue || !EndTemperature.HasValue)
                {
                    DoClosePopup(result: false);
                    return;
                }
                DoClosePopup(result: true);
        }

        [RelayCommand]
        private void ClearStartTemperature()
        { 
            // Deletes the stored key at once, without waiting for SaveTemperature.
            secureStorageService.Delete(startTempKey); 
            StartTemperature = null; // clear UI
        }

        [RelayCommand]
        private void ClearEndTemperature()
        {
            secureStorageService.Delete(endTempKey);
            EndTemperature = null; // clear UI
        }
        private async Task LoadData()
        {
            var tempStartTemperature = await secureStorageService.Get(startTempKey);
            var tempEndTemperature = await secureStorageService.Get(endTempKey);
            var tempTemperatureDate = await secureStorageService.Get(temperatureDateKey);

            // Missing or non-numeric strings become null, e.g. "37" gives 37 and "abc" gives null;
            // an unreadable date falls back to the current time.
            StartTemperature = int.TryParse(tempStartTemperature, out var startTemp) ? startTemp : null;
            EndTemperature = int.TryParse(tempEndTemperature, out var endTemp) ? endTemp : null;
            TemperatureDate = DateTime.TryParseExact(
                 tempTemperatureDate,
                 "dd/MM/yyyy",
                 System.Globalization.CultureInfo.InvariantCulture,
                 System.Globalization.DateTimeStyles.None,
                 out var dt
             ) ? dt : DateTime.Now;
        }

        [RelayCommand]
        private void ClosePopup()
        {
            // Closes without writing anything to storage.
            DoClosePopup(result: false);
        }

        private void DoClosePopup(bool result = false)
        {
           // Recipients registered for ClosePopupMessage on the default messenger receive the
           // result.
           WeakReferenceMessenger.Default.Send(message: new ClosePopupMessage(result)); 
        }
    }
}
