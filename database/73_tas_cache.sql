-- Test engine: the objects a server of a load-balanced installation changed, so that the other servers drop them
-- from their data-layer caches (DataLayerCacheNLBbase). ObjectType: DataLayerCache.ObjectType.

CREATE TABLE tblDataLayerCacheInvalidObjects (
  Id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  ObjectId CHAR(36) NOT NULL,
  ObjectType SMALLINT NOT NULL,
  NodeId VARCHAR(100) NOT NULL,
  created DATETIME(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3)
);
