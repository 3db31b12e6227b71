namespace Remote.Terminal
{
	/// <summary>Bounded history: a ring so capping at a limit never shifts anything.</summary>
	/// <remarks>Capacity grows geometrically until it reaches the limit and then stays, so the
	/// steady state does not reallocate.</remarks>
	internal sealed class Scrollback
	{
		private const int InitialCapacity = 256;

		private TerminalLine[] _lines = []; // grows geometrically until it reaches the limit
		private int _head;
		private int _count;
		private int _limit;

		public Scrollback(int limit) => _limit = System.Math.Max(limit, 0);

		public int Count => _count;

		public int Limit => _limit;

		/// <summary>Oldest first.</summary>
		public TerminalLine this[int index]
		{
			get
			{
				// Indexes wrap once past the array end; callers keep index below Count, since no
				// bounds check is made here.
				var position = _head + index;
				if (position >= _lines.Length)
					position -= _lines.Length;

				return _lines[position];
			}
		}

		/// <summary>Evicted lines when at the limit — the overwritten slot is recycled in place.</summary>
		public int Push(TerminalLine line)
		{
			// A zero limit keeps nothing; every push reports one evicted line.
			if (_limit == 0)
				return 1;

			// At the limit the buffer is full, so the new line overwrites the oldest slot and the
			// head moves on by one, evicting exactly one line.
			if (_count == _limit)
			{
				_lines[_head] = line;
				if (++_head == _lines.Length)
					_head = 0;

				return 1;
			}

			if (_count == _lines.Length)
				Reallocate(System.Math.Min(_limit, System.Math.Max(InitialCapacity, _lines.Length * 2)));

			var position = _head + _count;
			if (position >= _lines.Length)
				position -= _lines.Length;

			_lines[position] = line;
			_count += 1;
			return 0;
		}

		public int Clear()
		{
			var removed = _count;
			_lines = [];
			_head = 0;
			_count = 0;
			return removed;
		}

		/// <summary>Lowering the limit drops the oldest lines right away and hands their memory
		/// back rather than keeping the same buffer with a smaller cap.</summary>
		public int SetLimit(int limit)
		{
			limit = System.Math.Max(limit, 0);
			var excess = System.Math.Max(_count - limit, 0);
			_limit = limit;
			if (excess > 0 || _lines.Length > limit)
			{
				// Skipping the excess from the head drops the oldest lines before Reallocate
				// copies the rest down to slot zero.
				_head += excess;
				if (_lines.Length != 0 && _head >= _lines.Length)
					_head -= _lines.Length;

				_count -= excess;
				// The new size is the limit when it is below 256, otherwise at least the kept
				// count.
				Reallocate(System.Math.Min(limit, System.Math.Max(_count, InitialCapacity)));
			}

			return excess;
		}

		private void Reallocate(int size)
		{
			var lines = new TerminalLine[System.Math.Max(size, _count)];
			for (var i = 0; i < _count; i += 1)
				lines[i] = this[i];

			_lines = lines;
			_head = 0;
		}
	}
}
