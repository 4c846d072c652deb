using System;

namespace CydaRo
{
    // 설치 전에 실패하는 모든 경우. 숫자뿐인 오류나 원문 메시지를 사용자에게 보여 주지 않는다.
    internal sealed class BootFailure : Exception
    {
        // 로그에 남는 짧은 코드
        public readonly string Code;

        // 문의에 쓰는 한 줄 상세
        public readonly string Detail;

        /// <summary>
        /// The message is shown to the user. A null detail becomes empty so log lines can
        /// concatenate it.
        /// </summary>
        public BootFailure(string code, string message, string detail)
            : base(message)
        {
            Code = code;
            Detail = detail ?? "";
        }
    }
}
