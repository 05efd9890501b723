using System;
using System.Runtime.InteropServices;
using System.Text;

namespace FamilyPlanner
{
    /// <summary>
    /// Both flags are computed once, at type initialization. Field initializers run in textual
    /// order, so IsRealStorePackage must stay above IsStorePackage. If they were swapped, Resolve
    /// would read it before it is set and see false.
    /// </summary>
    internal static class MinenixDistribution
    {
        private const int ErrorSuccess = 0;
        private const int ErrorInsufficientBuffer = 122;

        // 오래된 Windows에는 이 API가 없을 수 있다.
        [DllImport("kernel32.dll", EntryPoint = "GetCurrentPackageFullName", CharSet = CharSet.Unicode)]
        private static extern int GetCurrentPackageFullName(ref int length, StringBuilder name);

        /// <summary>현재 프로세스가 패키지 정체성을 가질 때 true를 반환한다.</summary>
        internal static readonly bool IsRealStorePackage = ResolvePackage();

        /// <summary>스토어 패키지로 실행 중일 때 true를 반환한다.</summary>
        internal static readonly bool IsStorePackage = Resolve();

        // 로컬 테스트용 환경변수 폴백은 개발 빌드에서, 정확한 값 "1"일 때만 켠다.
        private static bool Resolve()
        {
            // The override applies only in development builds, and only when the variable is
            // exactly "1".
            if (MinenixEntitlements.IsDevelopmentBuild &&
                string.Equals(Environment.GetEnvironmentVariable("MINENIX_DEV_STORE"), "1", StringComparison.Ordinal))
            {
                return true;
            }
            return IsRealStorePackage;
        }

        /// <summary>패키지 전체 이름 조회가 성공하거나 버퍼 부족을 알리면 true를 반환한다.</summary>
        private static bool ResolvePackage()
        {
            try
            {
                int length = 0;
                // A zero-length buffer is passed on purpose, and only the return code is checked.
                // A packaged process reports success or that the buffer is too small. An
                // unpackaged process gets a different error.
                int result = GetCurrentPackageFullName(ref length, null);
                return result == ErrorInsufficientBuffer || result == ErrorSuccess;
            }
            catch (EntryPointNotFoundException)
            {
                // API가 없는 Windows에서는 패키지가 아닌 것으로 본다.
                return false;
            }
            catch (Exception ex)
            {
                // 예상하지 못한 오류는 기록하고 패키지가 아닌 것으로 본다.
                ErrorLog.Write("Detect Store package", ex);
                return false;
            }
        }
    }

    /// <summary>
    /// 프로그램의 시작: 데이터 폴더, 이전 판의 정리, 설정, 언어, 스킨, 광고 제거 권한, 일정
    /// 순으로 준비한 뒤 주 창을 연다.
    /// </summary>
    internal sealed class App : System.Windows.Application
    {
        [STAThread]
        private static int Main()
        {
            StartupTimer.Mark("main");
            string root;
            // 쓸 수 없는 MINENIX_DATA_ROOT는 실제 사용자 데이터를 건드리기 전에 시작을 멈춘다.
            try { root = AppDataPaths.Root; }
            catch (TypeInitializationException ex)
            {
                System.Windows.MessageBox.Show((ex.InnerException ?? ex).Message, "MINENIX");
                return 1;
            }
            System.IO.Directory.CreateDirectory(root);
            DataRootChoice choice = AppDataPaths.Choice;
            if (choice.Strays.Length > 0) ErrorLog.Write("Data root", null, choice.Origin + " " + string.Join(";", choice.Strays));
            SettingsMigration.BackupPreUpgradeOnce();
            LegacyKboFiles.Remove(root);
            PlannerSettings settings = Store.LoadSettings();
            bool changed = SettingsMigration.MigrateSettings(settings);
            if (MinenixHeaderSwitchLimit.Enforce(settings)) changed = true;
            if (changed) Store.SaveSettings(settings);
            MinenixLocalization.Apply(settings.LanguageMode);
            MinenixPopupChrome.Skin = MinenixPopupPalette.For(ThemeOf(settings));
            CategorySlots.Apply(settings);
            MinenixEntitlements.Restore(settings);
            MinenixEntitlements.UseSource(new MinenixAnyEntitlementSource(
                new MinenixLicenseKeySource(settings), new MinenixStoreAddOnSource()));
            StartupTimer.Mark("settings");
            System.Collections.Generic.List<PlannerItem> items = Store.LoadItems();
            StartupTimer.Mark("items");
            App app = new App();
            MainWindow window = new MainWindow(settings, items);
            window.ContentRendered += async delegate
            {
                StartupTimer.Finish();
                if (Store.CurrentItemsUnreadable)
                    new NoticeWindow(MinenixLocalization.T("data.itemsUnreadable"), true, MinenixLocalization.T("data.itemsUnreadableTitle")) { Owner = window }.ShowDialog();
                await window.StartAsync();
            };
            return app.Run(window);
        }

        // 바탕화면 밝기를 따를 때는 저장된 창 자리의 배경을 재어 테마를 고른다.
        private static string ThemeOf(PlannerSettings settings)
        {
            if (!settings.ThemeAuto) return settings.ThemeId;
            double? luminance = DesktopBrightness.Measure(
                new System.Windows.Rect(settings.Left, settings.Top, settings.Width, settings.Height), System.Windows.SystemParameters.WorkArea);
            return luminance == null ? settings.ThemeId : DesktopBrightness.ThemeFor(luminance.Value, settings.ThemeId);
        }
    }
}
