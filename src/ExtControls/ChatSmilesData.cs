  using System;
using System.Collections.Generic;

namespace ExtControls
{
/// <summary>
/// класс, хранит визуальные данные и коррелирующие смайлы с тектовыми представлениями
/// 
/// Спецификации реализации:
///  	1) по тексту можно получить индекс смайла;
///		2) более длинные смайлы замещают более короткие
/// 		(если в одном наборе есть, например, смайлы ":" и "::D") - по тексту "::D" 
/// 		получится один смайл, а не 2
///		3) по индексу смайла можно найти его картинку
/// </summary>
	public class ChatSmilesData
	{
		public delegate void OnPaintImageD( System.Drawing.Graphics g, int index, int x, int y );
		/// <summary>
		/// Обработчик отрисовки смайла
		/// </summary>
		public OnPaintImageD	OnPaintImage;
		private int img_width, img_height;
		public void SetSizes( int width, int height )
        {
			img_width  = width;
			img_height = height;
        }
		/// <summary>
		/// ширина смайла в пикселах
		/// </summary>
		public int Width
		{
			get { return img_width; }
		}
		/// <summary>
		/// высота смайла в пикселах
		/// </summary>
		public int Height
		{
			get{ return img_height; }
		}
		/// <summary>
		/// Структура - показывает, какому индексу смайла соответствует строка
		/// </summary>
		private struct Corr
		{
			public string text;
			public int	index;
		}
		/// <summary>
		/// компаратор длин строк
		/// </summary>
		private class LenComparer: IComparer<Corr>
		{
			#region IComparer Members

			/// <summary>
			/// Orders longer codes first; codes of equal length keep no defined order because
			/// List.Sort is not stable.
			/// </summary>
			public int Compare(Corr obj1, Corr obj2)
			{
				int len1 = obj1.text.Length;
				int len2 = obj2.text.Length;
				if ( len1 < len2 )
					return  1; // по убыванию
				if ( len1 > len2 )
					return -1;
				return 0;
			}

			#endregion
		}
		/// <summary>
		/// отсортировать данные
		/// </summary>
		private void Sort()
		{
			// Sorting puts longer codes first, so at an equal start position the longer code is
			// found first and the strict comparison below keeps it.
			corr_data.Sort( new LenComparer() );
			curr_data_sorted = true;
		}
		/// <summary>
		/// очистить структуру
		/// </summary>
		public void Clear()
        {
			corr_data.Clear();
        }
		/// <summary>
		/// добавить текст и его корреляцию с индексом
		/// </summary>
		/// <param name="text"></param>
		/// <param name="index"></param>
		public void AddCorr( string text, int index )
        {
			Corr corr = new Corr();
			corr.text  = text;
			corr.index = index;
			corr_data.Add( corr );
			curr_data_sorted = false;
        }
		/// <summary>
		/// Поиск ближайшего к началу смайла в тексте, начиная с позиции from_index
		/// </summary>
		/// <param name="text">текст</param>
		/// <param name="from_index">позиция начала поиска</param>
		/// <param name="index">индекс найденного смайла</param>
		/// <param name="smiley_text_pos">позиция смайла в тексте</param>
		/// <param name="smile_text">текст смайла</param>
		/// <returns>true, если смайл найден</returns>
		public bool FindSmile( string text, int from_index, out int index, out int smiley_text_pos, out string smile_text )
		{
			if ( !curr_data_sorted )
				Sort();
			smile_text = null;
			// Start value larger than any expected position; a text longer than this would never
			// match.
			smiley_text_pos = 1000000;
			index = -1;
			foreach ( Corr corr in corr_data ) 
			{
				// Uses culture-sensitive IndexOf; from_index must lie between 0 and text.Length.
				int new_pos = text.IndexOf( corr.text, from_index );
				if ( new_pos != -1 && new_pos < smiley_text_pos )
				{
					smiley_text_pos = new_pos;
					index = corr.index;
					smile_text = corr.text;
				}
			}
			return (index != -1); // нашли 
		}
		// структура данных
		private List<Corr>  corr_data = new List<Corr>();
		// флаг: отсортированы ли структуры
		private bool		curr_data_sorted;
	}
}
