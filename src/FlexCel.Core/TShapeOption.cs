namespace FlexCel.Core
{
	/// <summary>
	/// Ids of the properties of a shape in the binary drawing format (the OPT record), the ones FlexCel reads.
	/// </summary>
	public enum TShapeOption
	{
		Rotation = 0x0004,
		pib = 0x0104,
		dxTextLeft = 0x0081,
		dyTextTop = 0x0082,
		dxTextRight = 0x0083,
		dyTextBottom = 0x0084,
		fFitTextToShape = 0x00BF,
		gtextRTF = 0x00C1,
		fillColor = 0x0181,
		lineColor = 0x01C0,
		lineWidth = 0x01CB,
		shadowType = 0x0200,
		shadowOffsetX = 0x0205,
		shadowOffsetY = 0x0206,
		shadowSecondOffsetX = 0x0207,
		shadowSecondOffsetY = 0x0208,
		shadowScaleXToX = 0x0209,
		shadowScaleYToY = 0x020C,
		shadowOriginX = 0x0210,
		shadowOriginY = 0x0211,
		fshadowObscured = 0x023F,
		wzName = 0x0380,
		pihlShape = 0x0382,
		wzEquationXML = 0x038C
	}
}
