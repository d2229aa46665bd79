-- Tables that the library's own SQL reads and writes (MariaDB / MySQL), only the columns it names.

-- 低代码查询配置（运维库）
CREATE TABLE IF NOT EXISTS lowcode_query (
    id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    module INT NOT NULL,
    query_name VARCHAR(100) NOT NULL,
    query_fields TEXT NOT NULL,
    query_tables TEXT NOT NULL,
    query_sum_fields TEXT NULL,
    query_group_fields TEXT NULL,
    query_where TEXT NULL,
    remark VARCHAR(500) NOT NULL DEFAULT '',
    query_sql TEXT NULL,
    total_call_qty BIGINT NOT NULL DEFAULT 0,
    last_call_time DATETIME NULL,
    is_enabled TINYINT(1) NOT NULL DEFAULT 0,
    db_type INT NOT NULL,
    cache_ttl INT NULL,
    is_multidata TINYINT(1) NOT NULL DEFAULT 0,
    create_time DATETIME NOT NULL,
    update_time DATETIME NULL,
    UNIQUE KEY uk_lowcode_query_name (query_name)
);

-- 机构（运维库）
CREATE TABLE IF NOT EXISTS u_org (
    id VARCHAR(36) NOT NULL PRIMARY KEY,
    org_domain VARCHAR(200) NULL
);

-- 授权记录（ERP 库）
CREATE TABLE IF NOT EXISTS erp_auth_biz_log (
    id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    store_id BIGINT NOT NULL,
    module INT NULL,
    biz_type INT NOT NULL,
    biz_no VARCHAR(100) NULL,
    biz_content TEXT NULL,
    auth_status INT NOT NULL,
    reason VARCHAR(500) NULL,
    create_user_id BIGINT NOT NULL,
    create_user_name VARCHAR(100) NULL,
    create_ip VARCHAR(64) NULL,
    auth_user_id BIGINT NULL,
    auth_user_name VARCHAR(100) NULL,
    auth_time DATETIME NULL,
    auth_ip VARCHAR(64) NULL,
    create_time DATETIME NOT NULL,
    update_time DATETIME NOT NULL
);

-- 门店（ERP 库）
CREATE TABLE IF NOT EXISTS erp_sto_store (
    id BIGINT NOT NULL PRIMARY KEY,
    name VARCHAR(100) NULL
);

-- 系统用户、角色、菜单（ERP 库）
CREATE TABLE IF NOT EXISTS erp_sys_user (
    id BIGINT NOT NULL PRIMARY KEY,
    mp_open_id VARCHAR(100) NULL,
    store_id BIGINT NULL,
    custom_store_ids VARCHAR(1000) NULL
);

CREATE TABLE IF NOT EXISTS erp_sys_user_role (
    sysuser_id BIGINT NOT NULL,
    role_id BIGINT NOT NULL
);

CREATE TABLE IF NOT EXISTS erp_sys_role_menu_rel (
    role_id BIGINT NOT NULL,
    menu_id BIGINT NOT NULL
);

CREATE TABLE IF NOT EXISTS erp_sys_model_menu (
    id BIGINT NOT NULL PRIMARY KEY,
    model INT NOT NULL,
    serial_no VARCHAR(100) NOT NULL
);

CREATE TABLE IF NOT EXISTS erp_sys_role_store (
    role_id BIGINT NOT NULL,
    store_id BIGINT NOT NULL
);

-- 商城订单、售后单与积分流水
CREATE TABLE IF NOT EXISTS tb_sto_order (
    serial_no VARCHAR(64) NOT NULL PRIMARY KEY,
    rece_amount DECIMAL(18, 2) NOT NULL DEFAULT 0,
    refund_amount DECIMAL(18, 2) NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS tb_sto_order_returns (
    serial_no VARCHAR(64) NOT NULL PRIMARY KEY,
    order_no VARCHAR(64) NOT NULL
);

CREATE TABLE IF NOT EXISTS tb_user_point_flow (
    order_no VARCHAR(64) NOT NULL,
    trade_type INT NOT NULL,
    num INT NOT NULL
);
