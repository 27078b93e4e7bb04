namespace GcsX.Utils;

/// <summary>
/// 명령 전송 큐에서 새 명령이 아직 보내지지 않은 이전 명령을 대체(supersede)하는지를
/// 시간 순서가 아닌 명령 의미로 판정하는 순수 로직.
///
/// 송신 순서(FIFO)는 바꾸지 않는다. UI/MAVLink 타입에 의존하지 않도록
/// 명령 번호는 이 파일 안의 상수로 둔다.
/// </summary>
public static class CommandSupersede
{
    /// <summary>ArduPilot 강제 무장/강제 해제 매직 값(param2).</summary>
    public const float ForceArmDisarmMagic = 21196.0f;

    /// <summary>Nav 명령 범위 최소 id.</summary>
    private const ushort NavFirst = 16;
    /// <summary>Nav 명령 범위 최대 id.</summary>
    private const ushort NavLast = 95;

    /// <summary>MAV_CMD_DO_SET_MODE.</summary>
    private const ushort DoSetModeCommand = 176;
    /// <summary>MAV_CMD_DO_REPOSITION.</summary>
    private const ushort DoRepositionCommand = 192;
    /// <summary>MAV_CMD_DO_MOTOR_TEST.</summary>
    private const ushort MotorTestCommand = 209;
    /// <summary>MAV_CMD_COMPONENT_ARM_DISARM.</summary>
    private const ushort ArmDisarmCommand = 400;

    /// <summary>
    /// 명령 의미 분류.
    /// </summary>
    public enum CommandGroup
    {
        /// <summary>그 외 명령. 대체하지도 대체되지도 않는다.</summary>
        Other = 0,
        /// <summary>비행 이동 계열(Nav 범위, 모드 변경, 재배치).</summary>
        Motion = 1,
        /// <summary>일반 ARM/DISARM 명령.</summary>
        ArmDisarm = 2,
        /// <summary>강제 해제(ARM/DISARM + param1=0 + 강제 매직 값).</summary>
        ForcedDisarm = 3,
        /// <summary>DO_MOTOR_TEST(param4 &gt; 0).</summary>
        MotorTest = 4,
        /// <summary>DO_MOTOR_TEST(param4 ≤ 0).</summary>
        MotorTestStop = 5,
    }

    /// <summary>
    /// 송신하려는 명령(command, param1, param2, param4)을 분류.
    /// <list type="bullet">
    /// <item><description>DO_MOTOR_TEST(209) + param4&gt;0 → <see cref="CommandGroup.MotorTest"/></description></item>
    /// <item><description>DO_MOTOR_TEST(209) + param4≤0 → <see cref="CommandGroup.MotorTestStop"/></description></item>
    /// <item><description>ARM_DISARM(400) + param1==0 및 param2==21196 → <see cref="CommandGroup.ForcedDisarm"/></description></item>
    /// <item><description>ARM_DISARM(400) + 그 외 → <see cref="CommandGroup.ArmDisarm"/></description></item>
    /// <item><description>DO_SET_MODE(176), DO_REPOSITION(192), MAV_CMD 16..95(Nav 계열) → <see cref="CommandGroup.Motion"/></description></item>
    /// <item><description>그 외 → <see cref="CommandGroup.Other"/></description></item>
    /// </list>
    /// </summary>
    public static CommandGroup Classify(ushort command, float param1, float param2, float param4 = 0f)
    {
        if (command == MotorTestCommand)
        {
            // A zero or negative param4 counts as a stop request.
            return param4 <= 0f ? CommandGroup.MotorTestStop : CommandGroup.MotorTest;
        }
        if (command == ArmDisarmCommand)
        {
            // 강제 해제는 param2 에 ArduPilot 강제 매직 값 21196 을 실어 보낸다.
            if (param1 == 0f && param2 == ForceArmDisarmMagic)
            {
                return CommandGroup.ForcedDisarm;
            }
            return CommandGroup.ArmDisarm;
        }
        switch (command)
        {
            case DoSetModeCommand:
            case DoRepositionCommand:
                return CommandGroup.Motion;
        }
        // Checked after the specific commands; 176, 192, 209 and 400 all lie outside 16..95
        // anyway.
        if (command >= NavFirst && command <= NavLast)
        {
            return CommandGroup.Motion;
        }
        return CommandGroup.Other;
    }

    /// <summary>
    /// 새 명령이 이전(미전송) 명령을 대체하는지 판정(순수 함수).
    /// <list type="bullet">
    /// <item><description>이전 명령이 Other, MotorTestStop, ForcedDisarm 이면 대체되지 않는다</description></item>
    /// <item><description>Motion 끼리 대체</description></item>
    /// <item><description>ArmDisarm 또는 ForcedDisarm 은 이전 ArmDisarm 을 대체</description></item>
    /// <item><description>MotorTest 또는 MotorTestStop 은 이전 MotorTest 를 대체</description></item>
    /// </list>
    /// FIFO 순서는 바뀌지 않는다.
    /// </summary>
    public static bool Supersedes(CommandGroup newer, CommandGroup older)
    {
        // A queued stop or forced disarm is never dropped, so a later command cannot cancel it.
        switch (older)
        {
            case CommandGroup.Other:
            case CommandGroup.MotorTestStop:
            case CommandGroup.ForcedDisarm:
                return false;
        }
        switch (newer)
        {
            case CommandGroup.MotorTestStop:
                // A stop replaces a pending test but not another stop, because older stops were
                // already excluded above.
                return older == CommandGroup.MotorTest;
            case CommandGroup.Motion:
                return older == CommandGroup.Motion;
            case CommandGroup.ArmDisarm:
            case CommandGroup.ForcedDisarm:
                // A forced disarm replaces a pending ordinary arm or disarm, but not another
                // forced disarm.
                return older == CommandGroup.ArmDisarm;
            case CommandGroup.MotorTest:
                return older == CommandGroup.MotorTest;
            default:
                return false;
        }
    }
}
