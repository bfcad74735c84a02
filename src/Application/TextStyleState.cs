/*
 * Holds a process-wide set of text formatting choices. Each setter raises Changed only when the
 * value actually differs. Apply stamps the choices onto a new text element, and LoadFrom and
 * WriteTo move them to and from the preferences snapshot.
 */
using System;

using QuickPen.App.Domain;



namespace QuickPen.App.Application;



/// <summary>Brush state for new text: font, bold, italic, underline.</summary>

public sealed class TextStyleState

{

	public static TextStyleState Shared { get; } = new();



	/// <summary>
	/// This is the font before any preferences load, and the fallback for an undefined stored id.
	/// </summary>
	private DrawingFontId _fontId = DrawingFontId.ArchitectsDaughter;

	private bool _bold, _italic, _underline;



	public event Action? Changed;



	public DrawingFontId FontId

	{

		get => _fontId;

		set

		{

			if (_fontId == value)

				return;

			_fontId = value;

			Changed?.Invoke();

		}

	}



	public bool Bold

	{

		get => _bold;

		set

		{

			if (_bold == value)

				return;

			_bold = value;

			Changed?.Invoke();

		}

	}



	public bool Italic

	{

		get => _italic;

		set

		{

			if (_italic == value)

				return;

			_italic = value;

			Changed?.Invoke();

		}

	}



	public bool Underline

	{

		get => _underline;

		set

		{

			if (_underline == value)

				return;

			_underline = value;

			Changed?.Invoke();

		}

	}



	public void Apply(TextElement element)

	{

		element.FontId = _fontId;

		element.Bold = _bold;

		element.Italic = _italic;

		element.Underline = _underline;

	}



	public void LoadFrom(AppPreferencesSnapshot snapshot)

	{

		// An undefined stored id resets to Architects Daughter, so the cast never produces an id
		// outside the enum.
		_fontId = Enum.IsDefined(typeof(DrawingFontId), snapshot.ActiveFontId) ? (DrawingFontId)snapshot.ActiveFontId : DrawingFontId.ArchitectsDaughter;

		_bold = snapshot.TextBoldEnabled;

		_italic = snapshot.TextItalicEnabled;

		_underline = snapshot.TextUnderlineEnabled;

		// The fields are written directly rather than through the setters, so Changed fires once
		// after all four values are in place instead of once per field.
		Changed?.Invoke();

	}



	public void WriteTo(AppPreferencesSnapshot snapshot)

	{

		snapshot.ActiveFontId = _fontId;

		snapshot.TextBoldEnabled = _bold;

		snapshot.TextItalicEnabled = _italic;

		snapshot.TextUnderlineEnabled = _underline;

	}

}
