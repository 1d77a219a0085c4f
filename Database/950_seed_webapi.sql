-- The role a new database starts with besides the servers' settings (900_seed.sql): the Global
-- Administrator (SystemRoleType 0, no tenant, read-only). The project adds each tenant's own four
-- roles when the tenant is created (TenantsRepository.RolesAssociatedWithTenant), and the first
-- global administrator account through UserRepository.SetupUserForAzureRootAccount
-- ([Security].[USP_AddEditUser_AzureRootAccount]), which gives the account this role.
INSERT INTO security.roles (name, description, createdon, createdby, valid, tenantid, sys_role_id, readonly)
SELECT 'Global Administrator', 'Manage tenants, their roles, groups, users and settings.', getutcdate(),
       '00000000-0000-0000-0000-000000000000', true, NULL, 0, true
WHERE NOT EXISTS (SELECT 1 FROM security.roles r WHERE r.sys_role_id = 0 AND r.tenantid IS NULL);
