  /*
   * Holds a color for each ChatColorType value, indexed by its integer value, and calls the
   * constructor's callback whenever the indexer stores a color that differs from the current one.
   */
  using System.Drawing;

namespace ExtControls
{
	/// <summary>
	/// Класс-индикатор, хранит цвета
	/// </summary>
	public class ChatColors
	{
		public Color this [ChatColorType type]
		{
			get{ return colors[(int)type]; }
			set{
				int index = (int)type;
				if ( colors[index] == value )
					return;
				colors[index] = value;
				OnColorChanged();
			}
		}

		public ChatColors( ChatColorChangedD on_color_changed )
		{
			OnColorChanged = on_color_changed;
		}

		private ChatColorChangedD	OnColorChanged; 
		private Color[] colors = new Color[13]; // индикатор - цвет
	}
}
