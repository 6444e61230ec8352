/// <summary>
/// Player life state and animation state enums, plus a contract for reporting power capacity and
/// accepting float power deliveries.
/// </summary>
public enum PlayState : int {
    Normal = 0,
    Dead = 1,
}

public enum PlayerAnimationState : int {
    Idle = 0,
    Walking = 1,
    Disconnected = 2,
}

public interface PowerConsumerInterface {
    float GetMaxPower();
    float GetRemainingPowerCapacity();
    float GetMaximumDeliveryRate();
    bool DeliverPower(float amount);
    bool WantsPowerFromEntity(SegmentEntity entity);
}
