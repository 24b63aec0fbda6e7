/*
 * Plays its playlist with AutoTriggerElement's scheduling, adding no members of its own.
 */
using System;

[Serializable]
public class SFXElement : AutoTriggerElement {

}
