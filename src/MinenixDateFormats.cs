namespace FamilyPlanner
{
    // 날짜 표시 형식의 글자 값을 한 곳에 모은다.
    internal static class MinenixDateFormats
    {
        internal const string Auto = "auto";
        internal const string YearFirst = "yy/MM/dd";
        internal const string MonthFirst = "MM/dd/yy";


        // 값에는 yy/MM/dd와 MM/dd/yy 두 가지만 허용한다. 그 밖의 값은 기본값으로 돌린다.
        internal static string Normalize(string value)
        {
            return (value == YearFirst || value == MonthFirst) ? value : Auto;
        }


        // Auto일 때 언어별 기본 형식을 따르되 두 형식 중 하나로 맞춘다.
        internal static string Detail(string setting)
        {
            string value = Normalize(setting);
            // Any localized value other than MonthFirst falls back to YearFirst, so an unexpected
            // translation still gives one of the two formats.
            if (value == Auto) value = MinenixLocalization.T("format.detailDateDefault");
            return value == MonthFirst ? MonthFirst : YearFirst;
        }


        // 상세 날짜 형식에 맞춘 연월 표시 형식을 돌려준다.
        internal static string MonthTitle(string setting)
        {
            // For example, MM/dd/yy gives MM/yy and yy/MM/dd gives yy/MM.
            return Detail(setting) == MonthFirst ? "MM/yy" : "yy/MM";
        }
    }
}
