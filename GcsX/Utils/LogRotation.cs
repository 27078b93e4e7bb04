using System;
using System.IO;
using System.Linq;

namespace GcsX.Utils
{
    /// <summary>
    /// 로그 파일 회전. 한 세션(앱 실행 1회)마다 파일을 새로 만드는데,
    /// 세션이 누적되면 logs 폴더에 파일이 수백 개씩 쌓인다. 세션을 새로 열 때
    /// 오래된 세션을 한 번에 정리하려면 "어느 세션이 이 파일의 주인인가"를
    /// 파일 이름만으로 알 수 있어야 한다.
    /// </summary>
    public static class LogRotation
    {
        /// <summary>세션 식별자 — 파일명 구분자.</summary>
        public static readonly string SessionTag = DateTime.Now.ToString("yyyyMMdd_HHmmss");

        /// <summary>
        /// pattern에 맞는 파일 중 최신 keep개만 남기고 나머지를 지운다.
        /// 지우기 실패(잠금 등)는 조용히 넘긴다 — 정리는 본 기능이 아니다.
        /// </summary>
        public static void KeepLatest(string dir, string pattern, int keep)
        {
            // Failures while listing the directory are swallowed too, so pruning never throws to
            // the caller.
            try
            {
                if (!Directory.Exists(dir)) return;
                // Newest first, so Skip(keep) spares the newest keep files. A keep of zero or less
                // deletes every match.
                var old = new DirectoryInfo(dir)
                    .GetFiles(pattern)
                    .OrderByDescending(f => f.LastWriteTimeUtc)
                    .Skip(keep);
                foreach (var f in old)
                    try { f.Delete(); } catch { }
            }
            catch { }
        }
    }
}
