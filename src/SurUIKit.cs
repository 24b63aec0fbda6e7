using UnityEngine;

public delegate void VoidCallback();

/// <summary>
/// Values are numbered explicitly, and Unity serializes enums as ints, so renumbering changes what
/// already saved values mean.
/// </summary>
public enum UiState
{
    start = 0,
    linkDevice = 1,
    audioPlayer = 2,
    deviceActivate = 3,
    linkupNotFollowing = 4,
    unsupportedPlayerError = 5
}

/// <summary>
/// The numbers are fixed explicitly, so saved ints keep their meaning only while these values stay
/// unchanged.
/// </summary>
public enum PlaylistOrder
{
    noPref = 0,
    inorder = 1,
    random = 2,
    shuffle = 3,
}

/// <summary>
/// Values are implicit, starting at None = 0 in declaration order, so inserting an entry shifts the
/// number of every later one.
/// </summary>
public enum UIControlType
{
    None,
    /// <summary>
    /// Layout controls control position and size of sub controls
    /// </summary>
    Layout,
    /// <summary>
    /// Spacer controls are invisible controls used to add space int he GUI
    /// </summary>
    Spacer,
    /// <summary>
    /// Box are used to draw box graphics in the GUI
    /// </summary>
    Box,
    /// <summary>
    /// Texture is used to draw a texture
    /// </summary>
    Texture,
    /// <summary>
    /// label is used to draw a string
    /// </summary>
    Label,
    /// <summary>
    /// Button will return true while the left mouse button is down, when it is raised and the mouse is over the button
    /// </summary>
    Button,
    /// <summary>
    /// Repeat button will return true while the left mouse button is down if it's down over the button
    /// </summary>
    RepeatButton,
    /// <summary>
    /// Toggle will return true while checkbox is checked
    /// </summary>
    Toggle,
    /// <summary>
    /// TextField is a single row editable text field
    /// </summary>
    TextField,
    /// <summary>
    /// TextArea is a multirow edditable text field
    /// </summary>
    TextArea,
    /// <summary>
    /// PasswordField is a single row editable password Field, uses a mask symbol to hide password
    /// </summary>
    PasswordField,
    /// <summary>
    /// Slider is a horizontal slider that can be dragged back and forth between defined min and max values.
    /// </summary>
    HorizontalSlider,
    /// <summary>
    /// Vertical slider that can be dragged up and down between defined min and max values.
    /// </summary>
    VerticalSlider,
    Custom,
}	// Overview: Specifies the type of a given control


/// <summary>
/// The numbers are explicit, so reordering entries keeps the stored values stable.
/// </summary>
public enum SizingMode
{
    /// <summary>
    /// Let Unity define size automatically acording to content
    /// </summary>
    Content = 0,
    /// <summary>
    /// Get size from a percentage of parent's size
    /// </summary>
    Percent = 1,
    /// <summary>
    /// Application defined fixed size
    /// </summary>
    Fixed = 2,
    /// <summary>
    /// Read size from GUI Style
    /// </summary>
    Style = 3,
    /// <summary>
    /// Expand to fill avaliable space
    /// </summary>
    Expand = 4,
}

public enum UIControlAlignment
{
    Left = 0,
    Right = 1,
    Top = 2,
    Bottom = 3,
    Center = 4,
}

/// <summary>
/// Horiz is 0, so an unset field of this type defaults to horizontal.
/// </summary>
public enum UILayoutDirection
{
    Horiz = 0,
    Vert = 1
}
