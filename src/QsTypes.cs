// PTZ commands a keypad can ask the host to perform
public enum e_QS_PtzCommand
{
    ePTZAutoPan,
    ePTZAutoPanScale,
    ePTZPanLeft,
    ePTZPanLeftZoomIn,
    ePTZPanLeftZoomOut,
    ePTZPanLeftTiltUp,
    ePTZPanLeftTiltUpZoomIn,
    ePTZPanLeftTiltUpZoomOut,
    ePTZPanLeftTiltDown,
    ePTZPanLeftTiltDownZoomIn,
    ePTZPanLeftTiltDownZoomOut,
    ePTZPanRight,
    ePTZPanRightZoomIn,
    ePTZPanRightZoomOut,
    ePTZPanRightTiltUp,
    ePTZPanRightTiltUpZoomIn,
    ePTZPanRightTiltUpZoomOut,
    ePTZPanRightTiltDown,
    ePTZPanRightTiltDownZoomIn,
    ePTZPanRightTiltDownZoomOut,
    ePTZTiltUp,
    ePTZTiltUpZoomIn,
    ePTZTiltUpZoomOut,
    ePTZTiltDown,
    ePTZTiltDownZoomIn,
    ePTZTiltDownZoomOut,
    ePTZZoomIn,
    ePTZZoomOut,
    ePTZSetPreset,
    ePTZCallPreset,
    ePTZFocusNear,
    ePTZFocusFar,
    ePTZIrisOpen,
    ePTZIrisClose,
    ePTZCallAux,
    ePTZToggleISF,
    ePTZCyclePanTiltZoomSpeeds,
    ePTZStopAll
}

// Completion code of an action the host was asked to perform
public enum e_QS_RESULT
{
    eOK,
    eFailed
}

// Playback moves a keypad can ask for
public enum e_QS_MoveType
{
    eMoveFrameBack,
    eMoveFrameForward,
    eMoveToStart,
    eMoveToEnd
}
