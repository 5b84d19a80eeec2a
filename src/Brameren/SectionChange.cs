namespace Brameren {
	/// <summary>
	/// What happened to a DataSection, as a Dataset reports it to its listeners. Finish follows a
	/// batch of changes and comes with no section.
	/// </summary>
	public enum SectionChange {
		Added,
		Created,
		Modified,
		Deleted,
		Finish,
	}
}
