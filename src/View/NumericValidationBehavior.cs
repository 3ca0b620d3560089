namespace DrariTro.View;

/// <summary>
/// Marks an entry's text red while it is not a whole number, and raises NumChanged with the
/// number when it is.
/// </summary>
public class NumericValidationBehavior : Behavior<Entry>
{
	public class OnNumChangeArgs(int value) : EventArgs
	{
		public int Value { get; } = value;
	}

	public event EventHandler<OnNumChangeArgs> NumChanged;

	protected override void OnAttachedTo(Entry entry)
	{
		base.OnAttachedTo(entry);
		entry.TextChanged += OnTextChanged;
	}

	protected override void OnDetachingFrom(Entry entry)
	{
		entry.TextChanged -= OnTextChanged;
		base.OnDetachingFrom(entry);
	}

	private void OnTextChanged(object sender, TextChangedEventArgs e)
	{
		var valid = int.TryParse(e.NewTextValue, out var value);
		((Entry)sender).TextColor = valid ? null : Colors.Red;
		if (valid) NumChanged?.Invoke(sender, new OnNumChangeArgs(value));
	}
}
