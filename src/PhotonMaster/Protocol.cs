namespace PhotonMaster
{
    /// <summary>
    /// The PhotonMaster's commands, each sent as its one code byte. The instrument echoes the code,
    /// then answers STATUS with the raw temperature (2 bytes), COUNT with the photon count
    /// (4 bytes), VERSION with 8 characters and DOOR_IS_OPEN with 1 (open) or 0.
    /// </summary>
    public enum Protocol : byte
    {
        STATUS = 0x00,
        COUNT = 0x01,
        CLEAR = 0x02,
        TURN_ON_PMT = 0x03,
        TURN_OFF_PMT = 0x04,
        GO_LED_ON = 0x05,
        BEEP = 0x06,
        GO_LED_OFF = 0x07,
        VERSION = 0x08,
        STOP_LED_ON = 0x09,
        STOP_LED_OFF = 0x0A,
        DOOR_IS_OPEN = 0x4C
    }
}
