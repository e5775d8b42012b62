-- Fact types that share a tag become the one with the lowest ID.
UPDATE Fact SET FactTypeID = (SELECT MIN(same.ID) FROM FactType this JOIN FactType same ON same.Tag = this.Tag WHERE this.ID = Fact.FactTypeID)
WHERE FactTypeID IN (SELECT this.ID FROM FactType this JOIN FactType same ON same.Tag = this.Tag AND same.ID < this.ID);
DELETE FROM FactType WHERE ID IN (SELECT this.ID FROM FactType this JOIN FactType same ON same.Tag = this.Tag AND same.ID < this.ID);
