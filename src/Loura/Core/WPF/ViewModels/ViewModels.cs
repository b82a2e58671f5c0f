namespace Loura.Core.WPF.ViewModels
{
    public class MainWindowViewModel
    {
    }

    public class OperatorSelectionViewModel
    {
    }

    public class PatientInformationViewModel
    {
    }

    public class ManualTestViewModel
    {
    }

    public class ManualTestControlsViewModel
    {
    }

    public class ApplicationSettingsViewModel
    {
    }

    public class GlobalSettingsViewModel
    {
    }

    public class SoftwareInfoViewModel
    {
    }

    public class HardwareInfoViewModel
    {
    }

    public class ImportExportSettingViewModel
    {
    }

    public class CategoryEditorViewModel
    {
    }

    public class SelectPrintTemplateViewModel
    {
    }

    public class YesNoQuestionViewModel
    {
    }

    public class PatientFormViewModel
    {
    }

    public class SessionOverviewViewModel
    {
    }

    public class PatientsTableViewModel
    {
    }

    public class ShortcutsTableViewModel
    {
    }

    public class LicenseViewModel
    {
    }

    public class NotesEditViewModel
    {
    }

    public class ExternalApplicationIntegrationViewModel
    {
    }

    public class UserSettingsViewModel
    {
    }

    public class WeirdBoxViewModel
    {
    }

    public class HearingLossViewModel
    {
    }
}
