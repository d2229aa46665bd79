-- Table of the ERPOperateLogManager stand-in (ELROLIN.Common.Base), MariaDB.
CREATE TABLE IF NOT EXISTS erp_operate_log (
    id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    action_url VARCHAR(1000) NULL,
    source_biz_type INT NOT NULL DEFAULT 0,
    source_biz_name VARCHAR(200) NULL,
    module_type INT NOT NULL DEFAULT 0,
    create_time DATETIME NOT NULL,
    complete_time DATETIME NULL,
    emp_id BIGINT NOT NULL DEFAULT 0,
    emp_name VARCHAR(100) NULL,
    source_ip VARCHAR(64) NULL,
    store_id BIGINT NOT NULL DEFAULT 0,
    request_content TEXT NULL,
    response_content TEXT NULL
);
