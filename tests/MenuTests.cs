/*
 * Runs the built program straight under mono, each character of a key string being one key press,
 * and checks the first menu, the language toggle, the guide and the refusal of a non-root user.
 */
using Xunit;

namespace WMDCFixer.Tests
{
    public class MenuTests
    {
        [Fact]
        public void StartShowsKoreanMenuAndZeroExits()
        {
            using var t = new Terminal();
            // The key 0 exits from the first menu, which opens in Korean.
            var (code, screen) = t.RunExe("0");
            Assert.Contains("관리자 권한 OK", screen);
            Assert.Contains("패치 상태: 미적용", screen);
            Assert.Equal(0, code);
        }

        [Fact]
        public void LanguageKeySwitchesToEnglishAndBack()
        {
            using var t = new Terminal();
            var (_, english) = t.RunExe("L0");
            Assert.Contains("Administrator OK", english);
            Assert.Contains("Patch Status: Not Applied", english);
            Assert.Contains("[0] Exit", english);

            var (_, twice) = t.RunExe("LL0");
            // The last English "[0] Exit" belongs to the menu drawn after the first L, so the text
            // after it is the menu redrawn after the second L, which must be Korean again.
            var last = twice.Substring(twice.LastIndexOf("[0] Exit"));
            Assert.Contains("관리자 권한 OK", last);
        }

        [Fact]
        public void GuideShowsItsLinesThenAKeyReturnsToTheMenu()
        {
            using var t = new Terminal();
            var (code, screen) = t.RunExe("L1x0");
            var guide = screen.IndexOf("[Prerequisites]");
            Assert.True(guide > 0, screen);
            Assert.Contains("[ATS Connection Steps]", screen);
            // A menu after the guide shows that the key x returned to it.
            Assert.Contains("[0] Exit", screen.Substring(guide));
            Assert.Equal(0, code);
        }

        [Fact]
        public void NonRootIsRefusedWithoutTheMenu()
        {
            using var t = new Terminal();
            // setpriv runs the program as uid and gid 65534 with no groups.
            var (code, screen) = t.Run("setpriv --reuid=65534 --regid=65534 --clear-groups mono " + Terminal.Exe, "x");
            Assert.Contains("이 프로그램은 관리자 권한으로 실행해야 합니다.", screen);
            Assert.DoesNotContain("관리자 권한 OK", screen);
            Assert.Equal(0, code);
        }
    }
}
