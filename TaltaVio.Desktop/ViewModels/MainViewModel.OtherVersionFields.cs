/*
 * Holds the bindable state of the main view model for three areas: volume adjustment of selected
 * audio files, administrator access and sign-in, and holiday playback scheduling. The
 * CommunityToolkit source generator turns each field marked ObservableProperty into a public
 * property that raises change notifications, so the view updates when it is assigned. Assign the
 * generated property rather than the field to keep that behaviour. The string fields start with
 * Spanish user-facing messages.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NAudio.CoreAudioApi;
using TaltaVio.Core;
using TaltaVio.Desktop.Services;
using TaltaVio.Desktop.Views;
using TaltaVio.Infrastructure;
using System;
using System.Text.Json;

namespace TaltaVio.Desktop.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Generates SelectedAudioVolumeFile; null means no file is selected, which matches the initial
    /// status prompt asking the user to pick songs.
    /// </summary>
    [ObservableProperty]
    private BatchAudioItem? selectedAudioVolumeFile;

    [ObservableProperty]
    private double audioVolumePercent;

    [ObservableProperty]
    private bool isAudioVolumeBusy;

    [ObservableProperty]
    private string audioVolumeStatus = "Selecciona una o varias canciones para ajustar su volumen.";

    [ObservableProperty]
    private int missedEventGraceMinutes;

    [ObservableProperty]
    private string adminPasswordStatus = "Mantén pulsado el botón del sello para acceder a la configuración.";

    [ObservableProperty]
    private bool isAuthenticated;

    [ObservableProperty]
    private bool isOperatingOffline;

    [ObservableProperty]
    private string authenticationModeText = "Modo administrador local";

    [ObservableProperty]
    private bool isAuthenticationBusy;

    [ObservableProperty]
    private string loginEmail = "admin@studio.example";

    /// <summary>
    /// Prefilled from the static DefaultPassword of AdminPasswordRecoveryService when the view
    /// model is constructed.
    /// </summary>
    [ObservableProperty]
    private string loginPassword = TaltaVio.Desktop.Models.AdminPasswordRecoveryService.DefaultPassword;

    [ObservableProperty]
    private string loginStatus = "Introduce tu correo corporativo y contraseña.";

    [ObservableProperty]
    private string authenticatedManagerName = "Administrador";

    [ObservableProperty]
    private string authenticatedAcademyName = "Plan Asociado";

    [ObservableProperty]
    private NationalHolidayRow? selectedNationalHoliday;

    [ObservableProperty]
    private HolidayAssignmentRow? selectedHolidayDayItem;

    [ObservableProperty]
    private HolidayPresetRow? selectedHolidayProgramPreset;

    [ObservableProperty]
    private AudioAsset? selectedHolidayAudio;

    [ObservableProperty]
    private string holidayPresetName = string.Empty;

    /// <summary>
    /// Together with HolidayEndTime, the defaults span a whole day, from 00:00:00 to 23:59:59. Both
    /// are kept as text rather than as parsed times.
    /// </summary>
    [ObservableProperty]
    private string holidayStartTime = "00:00:00";

    [ObservableProperty]
    private string holidayEndTime = "23:59:59";

    /// <summary>
    /// New holiday entries default to a one-time recurrence and a priority of 50.
    /// </summary>
    [ObservableProperty]
    private RecurrenceOption selectedHolidayRecurrence = RecurrenceOption.Once;

    [ObservableProperty]
    private int holidayPriority = 50;

    [ObservableProperty]
    private bool keepPlayerPausedAfterHolidayPlayback;

    [ObservableProperty]
    private bool suppressWeeklyScheduleOnHoliday;

    [ObservableProperty]
    private string holidayStatus = "Selecciona un festivo para revisar o ajustar su reproducción.";

    [ObservableProperty]
    private string selectedHolidayTitle = "Sin festivo seleccionado";

    /// <summary>
    /// The initial text agrees with SelectedHolidayHasItems starting false, so both start in the
    /// no-holiday-selected state.
    /// </summary>
    [ObservableProperty]
    private string selectedHolidayCountText = "0 programaciones";

    [ObservableProperty]
    private bool selectedHolidayHasItems;

    [ObservableProperty]
    private string selectedHolidaySourceText = "Configura un audio de este festivo en Programaciones de día específico.";

    [ObservableProperty]
    private bool selectedHolidayIsCustom;

    [ObservableProperty]
    private string newCustomHolidayName = string.Empty;

    /// <summary>
    /// Stays null until a date is picked, because the field is a nullable DateTimeOffset.
    /// </summary>
    [ObservableProperty]
    private DateTimeOffset? newCustomHolidayDate;
}
