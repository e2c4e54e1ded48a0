-- Roles (RoleCodes in 004) and the permissions each one grants (Permissions.cs in 003), read by
-- PermissionCatalog: select distinct permission_code from app_role_permission where role_code = any(@roles).
--
-- OWNER holds every permission. MANAGER runs the house but leaves to the owner the licence
-- (license.manage) and the recovery key that opens the backups anywhere (security.recovery).
-- WAITER works the floor; CASHIER the register; WAITER_CASHIER both; KITCHEN only the production
-- board (the desktop sends it to the browser board, ElsewhereViewModel).

INSERT INTO app_role (code, name) VALUES
    ('OWNER', 'Proprietário'),
    ('MANAGER', 'Gerente'),
    ('WAITER', 'Garçom'),
    ('CASHIER', 'Caixa'),
    ('WAITER_CASHIER', 'Garçom e caixa'),
    ('KITCHEN', 'Cozinha');

-- OWNER: every permission.
INSERT INTO app_role_permission (role_code, permission_code) VALUES
    ('OWNER', 'unit.manage'),
    ('OWNER', 'area.manage'),
    ('OWNER', 'table.manage'),
    ('OWNER', 'station.manage'),
    ('OWNER', 'menu.read'),
    ('OWNER', 'menu.manage'),
    ('OWNER', 'service.read'),
    ('OWNER', 'service.open'),
    ('OWNER', 'service.transfer'),
    ('OWNER', 'service.reopen'),
    ('OWNER', 'order.read'),
    ('OWNER', 'order.create'),
    ('OWNER', 'order.submit'),
    ('OWNER', 'order.cancel'),
    ('OWNER', 'order.deliver'),
    ('OWNER', 'production.read'),
    ('OWNER', 'production.update'),
    ('OWNER', 'bill.read'),
    ('OWNER', 'bill.generate'),
    ('OWNER', 'bill.discount'),
    ('OWNER', 'bill.close'),
    ('OWNER', 'payment.create'),
    ('OWNER', 'payment.refund'),
    ('OWNER', 'cash.read'),
    ('OWNER', 'cash.open'),
    ('OWNER', 'cash.close'),
    ('OWNER', 'cash.movement'),
    ('OWNER', 'audit.read'),
    ('OWNER', 'report.read'),
    ('OWNER', 'couvert.manage'),
    ('OWNER', 'stock.read'),
    ('OWNER', 'stock.manage'),
    ('OWNER', 'user.manage'),
    ('OWNER', 'license.manage'),
    ('OWNER', 'system.diagnostics'),
    ('OWNER', 'security.recovery'),
    ('OWNER', 'system.update'),
    ('OWNER', 'print.manage'),
    ('OWNER', 'fiscal.manage');

-- MANAGER: everything but the owner's licence management and recovery key.
INSERT INTO app_role_permission (role_code, permission_code) VALUES
    ('MANAGER', 'unit.manage'),
    ('MANAGER', 'area.manage'),
    ('MANAGER', 'table.manage'),
    ('MANAGER', 'station.manage'),
    ('MANAGER', 'menu.read'),
    ('MANAGER', 'menu.manage'),
    ('MANAGER', 'service.read'),
    ('MANAGER', 'service.open'),
    ('MANAGER', 'service.transfer'),
    ('MANAGER', 'service.reopen'),
    ('MANAGER', 'order.read'),
    ('MANAGER', 'order.create'),
    ('MANAGER', 'order.submit'),
    ('MANAGER', 'order.cancel'),
    ('MANAGER', 'order.deliver'),
    ('MANAGER', 'production.read'),
    ('MANAGER', 'production.update'),
    ('MANAGER', 'bill.read'),
    ('MANAGER', 'bill.generate'),
    ('MANAGER', 'bill.discount'),
    ('MANAGER', 'bill.close'),
    ('MANAGER', 'payment.create'),
    ('MANAGER', 'payment.refund'),
    ('MANAGER', 'cash.read'),
    ('MANAGER', 'cash.open'),
    ('MANAGER', 'cash.close'),
    ('MANAGER', 'cash.movement'),
    ('MANAGER', 'audit.read'),
    ('MANAGER', 'report.read'),
    ('MANAGER', 'couvert.manage'),
    ('MANAGER', 'stock.read'),
    ('MANAGER', 'stock.manage'),
    ('MANAGER', 'user.manage'),
    ('MANAGER', 'system.diagnostics'),
    ('MANAGER', 'system.update'),
    ('MANAGER', 'print.manage'),
    ('MANAGER', 'fiscal.manage');

-- WAITER: the floor: sessions, orders to the kitchen, delivery, the bill to show the guest.
INSERT INTO app_role_permission (role_code, permission_code) VALUES
    ('WAITER', 'menu.read'),
    ('WAITER', 'service.read'),
    ('WAITER', 'service.open'),
    ('WAITER', 'service.transfer'),
    ('WAITER', 'order.read'),
    ('WAITER', 'order.create'),
    ('WAITER', 'order.submit'),
    ('WAITER', 'order.deliver'),
    ('WAITER', 'production.read'),
    ('WAITER', 'bill.read'),
    ('WAITER', 'bill.generate');

-- CASHIER: the register: bills, payments, cash turns.
INSERT INTO app_role_permission (role_code, permission_code) VALUES
    ('CASHIER', 'menu.read'),
    ('CASHIER', 'service.read'),
    ('CASHIER', 'order.read'),
    ('CASHIER', 'bill.read'),
    ('CASHIER', 'bill.generate'),
    ('CASHIER', 'bill.close'),
    ('CASHIER', 'payment.create'),
    ('CASHIER', 'cash.read'),
    ('CASHIER', 'cash.open'),
    ('CASHIER', 'cash.close'),
    ('CASHIER', 'cash.movement');

-- WAITER_CASHIER: waiter and cashier together.
INSERT INTO app_role_permission (role_code, permission_code) VALUES
    ('WAITER_CASHIER', 'menu.read'),
    ('WAITER_CASHIER', 'service.read'),
    ('WAITER_CASHIER', 'service.open'),
    ('WAITER_CASHIER', 'service.transfer'),
    ('WAITER_CASHIER', 'order.read'),
    ('WAITER_CASHIER', 'order.create'),
    ('WAITER_CASHIER', 'order.submit'),
    ('WAITER_CASHIER', 'order.deliver'),
    ('WAITER_CASHIER', 'production.read'),
    ('WAITER_CASHIER', 'bill.read'),
    ('WAITER_CASHIER', 'bill.generate'),
    ('WAITER_CASHIER', 'bill.close'),
    ('WAITER_CASHIER', 'payment.create'),
    ('WAITER_CASHIER', 'cash.read'),
    ('WAITER_CASHIER', 'cash.open'),
    ('WAITER_CASHIER', 'cash.close'),
    ('WAITER_CASHIER', 'cash.movement');

-- KITCHEN: the production board only.
INSERT INTO app_role_permission (role_code, permission_code) VALUES
    ('KITCHEN', 'menu.read'),
    ('KITCHEN', 'production.read'),
    ('KITCHEN', 'production.update');
