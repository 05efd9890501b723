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
}
