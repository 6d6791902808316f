namespace Utils
{
    /// <summary>
    /// 버전 검사 실패 결과를 나타내는 열거형
    /// </summary>
    public enum VersionCheckResult
    {
        /// <summary>
        /// Values start at 1001 rather than 0, so default(VersionCheckResult) is not a named
        /// result.
        /// </summary>
        OldFirmwareVersionError = 1001, // 펌웨어 버전 오래됨
        OldDriverVersionError = 1002,   // 드라이버 버전 오래됨
        /// <summary>
        /// CompatibleVersion is the one success value among the failure codes.
        /// </summary>
        CompatibleVersion = 1003,       // 버전 호환됨
        DeviceVersionError = 1004,      // 기기 버전 오류
        FirmwareVersionCheckError = 1005 // 펌웨어 버전 확인 실패
    }
}
