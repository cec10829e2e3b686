-- The tables, keys and view of the web module. Names are unquoted, so PostgreSQL folds them.
CREATE TABLE CompanyInfo (
    CompanyCode bigint PRIMARY KEY,
    CompanyName text NOT NULL,
    CostDecimalPlaces int NOT NULL DEFAULT 2
);
CREATE TABLE CompanySettings (
    CompanySettingsId bigserial PRIMARY KEY,
    CompanyCode bigint NOT NULL REFERENCES CompanyInfo,
    AllowUpdates boolean NOT NULL DEFAULT false
);
CREATE TABLE InvGroup (
    InvGroupId bigserial PRIMARY KEY,
    DisplayName text NOT NULL
);
CREATE TABLE Workstation (
    WorkstationId bigserial PRIMARY KEY,
    WorkstationName text NOT NULL UNIQUE,
    InvGroupId bigint NOT NULL REFERENCES InvGroup,
    LoggingLevel text
);
CREATE TABLE Employee (
    EmployeeId bigserial PRIMARY KEY,
    UserName text NOT NULL UNIQUE
);
CREATE TABLE Permission (
    PermissionId bigserial PRIMARY KEY,
    Display text NOT NULL UNIQUE
);
CREATE TABLE EmployeePermission (
    EmployeePermissionId bigserial PRIMARY KEY,
    EmployeeId bigint NOT NULL REFERENCES Employee,
    PermissionId bigint NOT NULL REFERENCES Permission,
    UNIQUE (EmployeeId, PermissionId)
);
CREATE VIEW viewEmployeePermissions AS
    SELECT ep.EmployeePermissionId, ep.EmployeeId, p.Display
    FROM EmployeePermission ep JOIN Permission p ON p.PermissionId = ep.PermissionId;
CREATE TABLE InvStoreQty (
    InvStoreQtyId bigserial PRIMARY KEY,
    ProductId bigint NOT NULL,
    InvGroupId bigint NOT NULL REFERENCES InvGroup,
    Qty int NOT NULL
);
CREATE TABLE A2Cv1_1_CartCreds (
    CartId bigserial PRIMARY KEY,
    InvGroupId bigint NOT NULL REFERENCES InvGroup,
    StoreKey text NOT NULL,
    CartValid boolean NOT NULL,
    ProviderSelected boolean NOT NULL
);
CREATE TABLE A2Cv1_1_PushRequests (
    PushRequestId bigserial PRIMARY KEY,
    ProductId bigint NOT NULL,
    InvGroupId bigint NOT NULL REFERENCES InvGroup,
    Qty int NOT NULL,
    SetQty int,
    CreateDate timestamp NOT NULL,
    IsProcessed boolean NOT NULL DEFAULT false
);
CREATE TABLE A2Cv1_1_Orders (
    OrderRowId bigserial PRIMARY KEY,
    CartId bigint NOT NULL REFERENCES A2Cv1_1_CartCreds,
    OrderId text NOT NULL,
    Status text,
    Total numeric(12, 2) NOT NULL,
    UNIQUE (CartId, OrderId)
);
